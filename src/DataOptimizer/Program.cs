/*
 * The entry point hands control to the OptimizationManager instance to run the optimizations.
 * Command-line arguments are ignored.
 */
using Elrerio.Soft.Tools.DataOptimizer.Optimizations;

namespace Elrerio.Soft.Tools.DataOptimizer
{
    class Program
    {
        static void Main(string[] args)
        {
            OptimizationManager.Instance.RunOptimizations();
        }
    }
}
