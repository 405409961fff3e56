/*
 * Walks a native program's library dependencies depth-first, per configuration, and throws when a
 * pair reappears on the current chain. The entry point seeds a stack with the root pair, the
 * recursive overload descends from its top and pops on return, and the exception turns that stack
 * into a readable chain.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bee.NativeProgramSupport
{
    static class CyclicDependencyChecker
    {
        public static void EnsureNoCyclicDependencyExist(NativeProgram program, NativeProgramConfiguration configuration)
        {
            var processed = new HashSet<NativeProgramAndConfiguration>();
            var path = new Stack<NativeProgramAndConfiguration>();
            path.Push(new NativeProgramAndConfiguration(program, configuration));
            EnsureNoCyclicDependencyExist(processed, path);
        }

        static void EnsureNoCyclicDependencyExist(HashSet<NativeProgramAndConfiguration> processed, Stack<NativeProgramAndConfiguration> path)
        {
            var program = path.Peek();
            foreach (var nativeProgramAsLibraryAndConfiguration in program.ResolvedNativeProgramProperties.NativeProgramLibrariesAndPublicLibraries)
            {
                // Checked before the processed set, so an edge back to an ancestor, which is
                // already in that set, still counts as a cycle.
                if (path.Contains(nativeProgramAsLibraryAndConfiguration))
                    throw new CyclicDependencyException(path, nativeProgramAsLibraryAndConfiguration.Program);
                // Pairs finished on another branch are skipped, so a shared library is walked
                // once.
                if (!processed.Add(nativeProgramAsLibraryAndConfiguration))
                    continue;
                path.Push(nativeProgramAsLibraryAndConfiguration);
                EnsureNoCyclicDependencyExist(processed, path);
                path.Pop();
            }
        }
    }

    class CyclicDependencyException : System.Exception
    {
        public CyclicDependencyException(Stack<NativeProgramAndConfiguration> path, NativeProgram finalDep) : base(GetMessage(path, finalDep))
        {
        }

        static string GetMessage(Stack<NativeProgramAndConfiguration> path, NativeProgram finalDep)
        {
            string message = finalDep.Name;
            // A stack enumerates top first, so names are prepended toward the root until the
            // repeated program: path A, B, C (C on top) with finalDep A gives "A -> B -> C -> A".
            foreach (var nativeProgramAndConfiguration in path)
            {
                message = nativeProgramAndConfiguration.Program.Name + " -> " + message;
                if (nativeProgramAndConfiguration.Program == finalDep)
                    break;
            }
            return ("NativeProgram cyclic dependency found: " + message).TrimEnd('\n');
        }
    }
}
