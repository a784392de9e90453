/*
 * Runs the built DataOptimizer as a separate dotnet process inside a throwaway temp folder, then
 * checks its console output, log file, backups and database contents. Each test creates a
 * ProgramFolder, seeds SQLite files and config through it and the TestData helpers, and calls Run,
 * which returns the captured standard output. Titles reduces that output to the optimization
 * headings, so tests can compare which steps ran and in what order. Databases keep the .sdf names
 * the program expects and are read back with Query after the process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;
using static Elrerio.Soft.Tools.DataOptimizer.Tests.TestData;

namespace Elrerio.Soft.Tools.DataOptimizer.Tests
{
    /// <summary>
    /// 像用户一样运行编译好的程序：临时目录中放程序、数据库和配置
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// NeedFixErrorData must equal this exact string for the full list to run; the
        /// repair-switch test shows that plain "true" runs only the size optimization.
        /// </summary>
        private const string RepairValue = "truebyfoowwuser";
        /// <summary>
        /// Printed on the line right after every optimization title; Titles relies on an exact
        /// match, so the dash count must stay equal to the program's.
        /// </summary>
        private const string Separator = "------------------------------------------------";

        /// <summary>
        /// Expected headings with the repair switch on, in run order: 17 entries, with the size
        /// optimization both first and last.
        /// </summary>
        private static readonly string[] AllTitles =
        {
            "数据库大小优化...", "检查数据库文件是否正常...", "检查是否需要进行BatchChanges优化...", "软件目录优化...",
            "检查是否需要进行CompanyMachines优化...", "检查是否需要进行Changes优化...", "检查是否需要进行房源图片优化...",
            "检查是否需要进行城市数据优化...", "检查是否需要进行私有楼盘字典优化...", "检查是否需要进行空白小区优化...",
            "检查是否需要进行私有楼盘空白小区 - HouseCompanyCommunities优化...", "检查是否需要进行私有楼盘 - 房源列表小区名称显示错误优化...",
            "检查是否需要进行HouseCompanyCommunities优化...", "控制字符优化...", "检查是否需要进行ElrerioReminderUsers优化...",
            "删除数据优化...", "数据库大小优化..."
        };

        [Fact]
        public void StartBacksUpCompactsAndWritesTheLog()
        {
            using (var program = new ProgramFolder())
            {
                program.UseSampleDatabase("ElrerioCE");
                string output = program.Run();

                // Output must open with a bracketed prefix, then exactly 50 asterisks and a
                // newline.
                Assert.Matches(@"^【[^】]+】\*{50}\n", output);
                Assert.Contains("客户端SqlCe数据库大小优化结束！", output);
                Assert.Equal(new[] { "数据库大小优化..." }, Titles(output));
                // Exactly one log file, whose name is 14 digits plus .txt, and its text must equal
                // the whole console output.
                string log = Assert.Single(Directory.GetFiles(program.Combine("OptimizationLogs")));
                Assert.Matches(@"^\d{14}\.txt$", Path.GetFileName(log));
                Assert.Equal(output, File.ReadAllText(log));
                // The backup copy still holds the sample data's user row.
                Assert.Equal(new[] { "zhangsan@example.com" }, Query(program.Combine("OptimizationBackup", "ElrerioCE.sdf"), "SELECT Email FROM Users"));
            }
        }

        [Fact]
        public void StartFindsTheUserBySettingThenLatestHouseDealThenRegisterTime()
        {
            using (var program = new ProgramFolder())
            {
                // Template arguments: {0} company id, {1} user id (also the email prefix), {2} the
                // register day in January, {3} the city; each user gets a company, a link row and
                // a CompanyMachines row.
                string user = @"INSERT INTO Companies VALUES ('{0}', '{3}', 0); INSERT INTO Users VALUES ('{1}', '{3}', '{1}@example.com', 0, '2026-01-0{2}');
                    INSERT INTO CompanyUsers VALUES ('{1}', '{0}'); INSERT INTO CompanyMachines VALUES ('{0}', '{0}');";
                // Users 1 to 3 register on January 1 to 3; user 1 has a second-hand deal and user
                // 2 a rent deal.
                CreateDatabase(program.Combine("ElrerioCE.sdf"),
                    string.Format(user, Id('2', 1), Id('3', 1), 1, City), string.Format(user, Id('2', 2), Id('3', 2), 2, City), string.Format(user, Id('2', 3), Id('3', 3), 3, City),
                    string.Format("INSERT INTO HouseDealSecond VALUES ('{0}', NULL, '{1}', NULL, '', 100, 0); INSERT INTO HouseDealRent VALUES ('{2}', NULL, '{3}', NULL, '', 200, 0);",
                        Id('a', 1), Id('3', 1), Id('a', 2), Id('3', 2)));
                CreateDatabase(program.Combine("Server.sdf"));
                program.Configure("NeedFixErrorData", RepairValue);
                Directory.CreateDirectory(program.Combine("Settings"));
                // The setting names user 1 as last user, so after this run only companies 2 and 3
                // keep CompanyMachines rows.
                File.WriteAllText(program.Combine("Settings", "UserSetting.xml"), string.Format("<UserSetting><LastUser>{0}@example.com</LastUser></UserSetting>", Id('3', 1)));

                program.Run();
                Assert.Equal(new[] { Id('2', 2), Id('2', 3) }, Query(program.Combine("ElrerioCE.sdf"), "SELECT PKCompany FROM CompanyMachines ORDER BY PKCompany"));

                // Without the setting, the house deals decide: company 2 loses its row and only
                // company 3 is left.
                Directory.Delete(program.Combine("Settings"), true);
                program.Run();
                Assert.Equal(new[] { Id('2', 3) }, Query(program.Combine("ElrerioCE.sdf"), "SELECT PKCompany FROM CompanyMachines"));

                // With no deals left, the latest registration decides: user 3, registered January
                // 3, so its company's row goes and the table ends empty.
                Execute(program.Combine("ElrerioCE.sdf"), "DELETE FROM HouseDealSecond; DELETE FROM HouseDealRent;");
                program.Run();
                Assert.Empty(Query(program.Combine("ElrerioCE.sdf"), "SELECT PKCompany FROM CompanyMachines"));
            }
        }

        [Fact]
        public void RepairSwitchRunsTheWholeListInOrderOnlyForItsValue()
        {
            using (var program = new ProgramFolder())
            {
                program.UseSampleDatabase("ElrerioCE");
                program.UseSampleDatabase("Server");
                // Plain "true" is not the repair value, so only the size optimization heading
                // appears.
                program.Configure("NeedFixErrorData", "true");
                Assert.Equal(new[] { "数据库大小优化..." }, Titles(program.Run()));

                program.Configure("NeedFixErrorData", RepairValue);
                // Forces the city data step, whose start and success messages are checked below.
                program.Configure("AlwaysOptimizeCityData", "true");
                string output = program.Run();
                Assert.Equal(AllTitles, Titles(output));
                Assert.Contains("软件设置了总是更新城市数据，准备开始优化...", output);
                Assert.Contains("更新城市数据成功，优化城市数据结束！", output);
            }
        }

        [Fact]
        public void AFailingOptimizationIsLoggedAndTheBackupRestored()
        {
            using (var program = new ProgramFolder())
            {
                // Only the client database is present; the run stops after the first eight titles,
                // prints the SQLite open error and reports the backup restored.
                program.UseSampleDatabase("ElrerioCE");
                program.Configure("NeedFixErrorData", RepairValue);
                string output = program.Run();

                Assert.Equal(AllTitles.Take(8), Titles(output));
                Assert.Contains("unable to open database file", output);
                Assert.Contains("数据库文件优化失败，备份的数据库文件已经恢复！", output);
                // After the restore the client file again holds the sample's single
                // CompanyMachines row.
                Assert.Single(Query(program.Combine("ElrerioCE.sdf"), "SELECT * FROM CompanyMachines"));
            }
        }

        [Fact]
        public void DataCenterIsConnectedBySettingOrByDataCenterConfigWithoutBackup()
        {
            using (var program = new ProgramFolder())
            {
                program.UseSampleDatabase("ElrerioCE");
                // The setting forces data-center mode; the server address points at port 1 with a
                // two-second timeout, and the invalid timeout value must be echoed in the error
                // message.
                program.Configure("AlwaysConnectDataCenter", "true");
                program.Configure("DataCenter", "Server=localhost,1;User Id=sa;Password=x;Connect Timeout=2");
                program.Configure("CommandTimeoutSeconds", "abc");
                string output = program.Run();

                Assert.Contains("准备修复数据中心SqlServer数据库...", output);
                Assert.Contains("读取配置文件中的CommandTimeoutSeconds失败！该配置值为：abc", output);
                // Data-center mode makes no OptimizationBackup folder.
                Assert.False(Directory.Exists(program.Combine("OptimizationBackup")));
            }
            using (var program = new ProgramFolder())
            {
                program.UseSampleDatabase("ElrerioCE");
                // A config line with flag 1 and a host also switches to the data center.
                program.UseDataCenterConfig("公司,1,localhost");
                string output = program.Run();

                Assert.Contains("准备修复数据中心SqlServer数据库...", output);
                Assert.False(Directory.Exists(program.Combine("OptimizationBackup")));
            }
        }

        /// <summary>
        /// Flag 0, or a line without a third field, keeps the SqlCe path, which backs up the client
        /// file.
        /// </summary>
        [Theory]
        [InlineData("公司,0,localhost")]
        [InlineData("公司,1")]
        public void DataCenterConfigThatIsOffOrShortKeepsTheSqlCeFile(string dataCenterConfig)
        {
            using (var program = new ProgramFolder())
            {
                program.UseSampleDatabase("ElrerioCE");
                program.UseDataCenterConfig(dataCenterConfig);
                string output = program.Run();

                Assert.Contains("准备修复客户端SqlCe数据库...", output);
                Assert.True(File.Exists(program.Combine("OptimizationBackup", "ElrerioCE.sdf")));
            }
        }

        [Fact]
        public void MissingDatabaseIsLoggedAndTheLogStillWritten()
        {
            using (var program = new ProgramFolder())
            {
                // Only a backup exists; the missing file is named in the output, nothing is copied
                // back to the main path, and the log still matches the output.
                Directory.CreateDirectory(program.Combine("OptimizationBackup"));
                CreateDatabase(program.Combine("OptimizationBackup", "ElrerioCE.sdf"));
                string output = program.Run();

                Assert.Contains("ElrerioCE.sdf", output);
                Assert.False(File.Exists(program.Combine("ElrerioCE.sdf")));
                Assert.Equal(output, File.ReadAllText(Assert.Single(Directory.GetFiles(program.Combine("OptimizationLogs")))));
            }
        }

        [Fact]
        public void AnErrorAfterTheBackupRestoresIt()
        {
            using (var program = new ProgramFolder())
            {
                // A schema-only database without sample rows: the failure after the backup
                // restores it, and the size optimization heading never appears.
                CreateDatabase(program.Combine("ElrerioCE.sdf"));
                string output = program.Run();

                Assert.Contains("数据库文件优化失败，备份的数据库文件已经恢复！", output);
                Assert.DoesNotContain("数据库大小优化...", output);
            }
        }

        /// <summary>
        /// 优化标题：分隔线前的一行
        /// </summary>
        private static string[] Titles(string output)
        {
            // Drops everything up to and including the first '】'; a line without one gives IndexOf
            // -1, so Substring(0) keeps the whole line.
            string[] lines = output.Split('\n').Select(line => line.Substring(line.IndexOf('】') + 1)).ToArray();
            // Keeps a line only when the next line is the separator; the last line can never
            // qualify.
            return lines.Where((line, index) => index + 1 < lines.Length && lines[index + 1] == Separator).ToArray();
        }

        /// <summary>
        /// 临时程序目录：测试输出中的程序文件，另放数据库和配置
        /// </summary>
        private sealed class ProgramFolder : IDisposable
        {
            /// <summary>
            /// A fresh GUID folder per instance, so tests never share files.
            /// </summary>
            private readonly string m_directory = Path.Combine(Path.GetTempPath(), "DataOptimizer-" + Guid.NewGuid().ToString("N"));

            public ProgramFolder()
            {
                string source = AppContext.BaseDirectory;
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    string relative = Path.GetRelativePath(source, file);
                    // Copies everything under runtimes plus top-level files, skipping top-level
                    // .sdf files so each test builds its own databases; other subfolders such as
                    // stubs are not copied.
                    if (relative.StartsWith("runtimes") || (!relative.Contains('/') && !relative.EndsWith(".sdf")))
                    {
                        // File.Copy does not create folders, so the parent is made first.
                        Directory.CreateDirectory(Path.GetDirectoryName(Combine(relative)));
                        File.Copy(file, Combine(relative));
                    }
                }
            }

            public string Combine(params string[] paths)
            {
                // Puts the temp folder in front of the given parts before joining them.
                return Path.Combine(new[] { m_directory }.Concat(paths).ToArray());
            }

            /// <summary>
            /// 用stubs中的示例数据建库：ElrerioCE或Server
            /// </summary>
            public void UseSampleDatabase(string name)
            {
                // Builds the schema, then runs stubs/<name>.sql from the test output folder on it.
                CreateDatabase(Combine(name + ".sdf"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stubs", name + ".sql")));
            }

            /// <summary>
            /// Settings/datacenter.config，以及数据中心localhost上的fkey.config（UNC路径在Linux上是工作目录中的文件名）
            /// </summary>
            public void UseDataCenterConfig(string dataCenterConfig)
            {
                Directory.CreateDirectory(Combine("Settings"));
                File.WriteAllText(Combine("Settings", "datacenter.config"), dataCenterConfig);
                File.WriteAllText(Combine(@"\\localhost\fooww\fkey.config"), Convert.ToBase64String(Encoding.UTF8.GetBytes("secret|1")));
            }

            /// <summary>
            /// 修改DataOptimizer.dll.config中的appSettings或connectionStrings
            /// </summary>
            public void Configure(string name, string value)
            {
                string config = Combine("DataOptimizer.dll.config");
                XDocument document = XDocument.Load(config);
                // Takes the first add element whose key (appSettings) or name (connectionStrings)
                // matches; First throws when no element matches.
                XElement setting = document.Descendants("add").First(item => (string)item.Attribute("key") == name || (string)item.Attribute("name") == name);
                // appSettings entries store the text in value, connection strings in
                // connectionString.
                setting.SetAttributeValue(setting.Attribute("key") != null ? "value" : "connectionString", value);
                document.Save(config);
            }

            public string Run()
            {
                // Starting in the temp folder makes the program resolve its relative files,
                // databases and config there.
                var startInfo = new ProcessStartInfo("dotnet", "DataOptimizer.dll")
                {
                    WorkingDirectory = m_directory,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (Process process = Process.Start(startInfo))
                {
                    // The output is read to the end before WaitForExit, so a full pipe cannot
                    // stall the child while the test waits.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output;
                }
            }

            public void Dispose()
            {
                // Removes the folder and everything the program wrote into it.
                Directory.Delete(m_directory, true);
            }
        }
    }
}
