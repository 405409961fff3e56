/*
 * In-memory Backend for tests. Instead of building a graph, it records each added action as an
 * AddedActionInvocation and maps output files and output directories to the action that produces
 * them. Each action is linked to the actions producing its inputs. Tests then query this record
 * through FindAction, FindWriteTextAction, AddedActionInvocations and DoesDependencyExist, which
 * follows dependencies transitively. Glob, stat, file, alias and shared-resource registrations are
 * accepted and ignored, except AddDependencyToAlias, whose calls are kept in a list. Every
 * graph-adding method returns the default GraphNode.
 */
using Bee.Tools;
using NiceIO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bee.Core
{
    public class TestBackend : Backend
    {
        /// <summary>
        /// Snapshot of one added action. Dependencies grows as producer actions are linked to it,
        /// and can hold the same producer more than once.
        /// </summary>
        public class AddedActionInvocation
        {
            public string ActionName;
            public NPath[] TargetFiles;
            public NPath[] Inputs;
            public string ExecutableStringFor;
            public string[] CommandLineArguments;

            public bool HasInput(NPath assemblyPath)
            {
                return Inputs.Contains(assemblyPath);
            }
            public bool HasTargetFile(NPath assemblyPath)
            {
                return TargetFiles.Contains(assemblyPath);
            }

            public List<AddedActionInvocation> Dependencies = new List<AddedActionInvocation>();
        }

        /// <summary>
        /// Maps each output path to its text content. Writing the same output twice keeps the last
        /// content.
        /// </summary>
        private readonly Dictionary<NPath, string> _addedWriteTextActions = new Dictionary<NPath, string>();
        private List<AddedActionInvocation> _addedActionInvocations = new List<AddedActionInvocation>();

        /// <summary>
        /// Maps each output file to the action that produces it. A later action with the same
        /// output replaces the earlier mapping.
        /// </summary>
        private Dictionary<NPath, AddedActionInvocation> _targetToAction = new Dictionary<NPath, AddedActionInvocation>();
        /// <summary>
        /// Maps each output directory to the action that produces it. Any input at or under one of
        /// these directories gains a dependency on that action.
        /// </summary>
        private Dictionary<NPath, AddedActionInvocation> _directoriesCausingImplicitDependencies = new Dictionary<NPath, AddedActionInvocation>();
        private List<Tuple<NPath, string>> _addedDependenciesToAliases = new List<Tuple<NPath, string>>();

        public TestBackend()
        {
            DotNetExe = Paths.DotNetExe;
        }

        private void RegisterAddedAction(AddedActionInvocation addedActionInvocation, InputList inputs, OutputList outputs, OutputDirectoryList outputDirectories)
        {
            // Outputs and output directories are mapped before inputs are scanned, so an input can
            // only link to actions registered by then. A producer added later is not linked
            // retroactively. For example, if action A declares output directory out/gen and B is
            // added afterwards with input out/gen/x.h, B gains A as a dependency.
            _addedActionInvocations.Add(addedActionInvocation);

            foreach (var target in outputs.Get().Select(o => o.Path))
            {
                _targetToAction[target] = addedActionInvocation;
            }
            
            foreach (var target in outputDirectories.Get().Select(o => o.Path))
            {
                _directoriesCausingImplicitDependencies[target] = addedActionInvocation;
            }

            foreach (var input in inputs.Get().Select(i => i.Path))
            {
                if (_targetToAction.TryGetValue(input, out var dependantOn))
                    addedActionInvocation.Dependencies.Add(dependantOn);

                foreach (var kvp in _directoriesCausingImplicitDependencies)
                {
                    var directory = kvp.Key;
                    var dependantOn2 = kvp.Value;
                    if (input.IsSameAsOrChildOf(directory))
                        addedActionInvocation.Dependencies.Add(dependantOn2);
                }
            }
        }

        public override GraphNode AddWriteTextAction(WriteTextArgs args)
        {
            // This action is not added to AddedActionInvocations, and it has no inputs.
            _addedWriteTextActions[args.Output] = args.Content;
            // Still mapped by output, so HasAction, FindAction and later actions that read this
            // output all see it.
            _targetToAction[args.Output] = new AddedActionInvocation()
            {
                ActionName = "WriteText",
                TargetFiles = new[] {args.Output},
                Inputs = Array.Empty<NPath>()
            };
            return default;
        }

        public override GraphNode AddCopyFileAction(params CopyFileArgs[] args)
        {
            // All copies passed in one call become a single CopyFiles action. Its Inputs and
            // TargetFiles arrays are parallel, and it has no output directories.
            var aai = new AddedActionInvocation()
            {
                ActionName = "CopyFiles",
                TargetFiles = args.Select(a => a.Output).ToArray(),
                Inputs = args.Select(a => a.Input).ToArray()
            };

            RegisterAddedAction(
                aai,
                new InputList { args.Select(a => a.Input) },
                new OutputList { args.Select(a => a.Output) }, new OutputDirectoryList());
            
            return default;
        }

        public override GraphNode AddShellCommandAction(ShellCommandArgs args)
        {
            var aai = new AddedActionInvocation()
            {
                ActionName = args.Name,
                TargetFiles = args.Outputs.Get().Select(o => o.Path).ToArray(),
                Inputs = args.Inputs.Get().Select(i => i.Path).ToArray(),
                ExecutableStringFor = args.Command,
                CommandLineArguments = args.Arguments.Get().ToArray()
            };

            RegisterAddedAction(aai, args.Inputs, args.Outputs, args.OutputDirectories);
            return default;
        }

        public override void AddDependency(NPath from, NPath to, DependencyKind kind = DependencyKind.ToBuild | DependencyKind.ToUse)
        {
            // Both ends are resolved by output path, and a dependency is recorded only when both
            // resolve; otherwise the call does nothing. It throws when both outputs belong to the
            // same action, and for any dependency from a .pdb to a .dll.
            var fromAction = FindAction(from);
            var toTarget = FindAction(to);
            if ((fromAction != null && toTarget != null) && ReferenceEquals(fromAction, toTarget))
                throw new ArgumentException($"Adding dependency from {from} to {to}, which are both generated by the " +
                                            $"same action, is not allowed");

            if (from.HasExtension(".pdb") && to.HasExtension(".dll"))
                throw new ArgumentException();

            if (toTarget != null)
                fromAction?.Dependencies?.Add(toTarget);
        }

        public override void AddDependency(NPath from, IEnumerable<NPath> to, DependencyKind kind = DependencyKind.ToBuild | DependencyKind.ToUse)
        {
            // Each target goes through the single-path overload, so the same checks apply to each
            // item.
            foreach (var item in to)
                AddDependency(from, item, kind);
        }

        public override void ScanCppFileForHeaders(NPath objectFile, NPath cppFile, NPath[] includeDirectories)
        {
            // The object file must be an output of an added action, or this lookup throws
            // KeyNotFoundException. Each include directory at or under a registered output
            // directory adds that directory's producer as a dependency.
            var fromAction = _targetToAction[objectFile];
            foreach (var includeDirectory in includeDirectories)
            {
                foreach (var kvp in _directoriesCausingImplicitDependencies)
                {
                    var directory = kvp.Key;
                    var include = kvp.Value;
                    if (includeDirectory.IsSameAsOrChildOf(directory))
                        fromAction.Dependencies.Add(include);
                }
            }
        }

        /// <summary>
        /// Custom scanners add no dependencies in this backend.
        /// </summary>
        public override void ScanInputsOfFileForCustomImplicitInputs(NPath outputFile, CustomScannerInfo scanner, NPath[] basePaths)
        {
        }

        /// <summary>
        /// Returns null when no action produces withTarget, or when withInput is given and that
        /// action does not list it as an input.
        /// </summary>
        public AddedActionInvocation FindAction(NPath withTarget, NPath withInput = null)
        {
            if (_targetToAction.TryGetValue(withTarget, out var aai))
            {
                if (withInput == null || aai.HasInput(withInput))
                    return aai;
            }
            return null;
        }

        public string FindWriteTextAction(NPath withTarget)
        {
            // Throws KeyNotFoundException when no write-text action targets the path, unlike
            // FindAction, which returns null.
            return _addedWriteTextActions[withTarget];
        }

        public IEnumerable<AddedActionInvocation> AddedActionInvocations => _addedActionInvocations;

        public override void AddAliasDependency(string alias, NPath path)
        {
        }

        public override void AddAliasDependency(string alias, params NPath[] paths)
        {
            // Each path is forwarded to the single-path overload, which records nothing.
            foreach (var p in paths)
                AddAliasDependency(alias, p);
        }

        public override IEnumerable<NPath> AllDirectoriesProducingImplicitDependencies => Enumerable.Empty<NPath>();

        public override void RegisterGlobInfluencingGraph(NPath directory, string[] filters = null,
            bool recursive = false)
        {
        }

        public override void RegisterFileInfluencingGraph(params NPath[] files)
        {
        }

        public override void RegisterStatInfluencingGraph(params NPath[] files)
        {
        }

        public override void RegisterEnvironmentVariableInfluencingGraph(params string[] environmentVariables)
        {
        }

        public override void AddAliasToAliasDependency(string alias, string otherAlias)
        {
        }

        public IEnumerable<Tuple<NPath, string>> AddedDependenciesToAliases => _addedDependenciesToAliases;
        public override void AddDependencyToAlias(NPath fromPath, string toAlias)
        {
            _addedDependenciesToAliases.Add(new Tuple<NPath, string>(fromPath, toAlias));
        }

        /// <summary>
        /// Never assigned, so it is always false.
        /// </summary>
        public override bool CanHandleAnsiColors { get; }

        public override void AddSharedResource(string name, string createAction, string destroyAction)
        {
        }

        public override void ConfigureCSharpActions(Shell.ExecuteArgs csharpActionInvocationExecutionArgs)
        {
        }

        public override GraphNode AddCSharpAction(CSharpActionArgs args)
        {
            (args ?? throw new ArgumentNullException(nameof(args))).Validate();

            var aai = new AddedActionInvocation()
            {
                ActionName = args.Name,
                TargetFiles = args.Outputs.Get().Select(o => o.Path).ToArray(),
                Inputs = args.Inputs.Get().Select(i => i.Path).ToArray()
            };

            RegisterAddedAction(aai, args.Inputs, args.Outputs, args.OutputDirectories);
            return default;
        }

        public override GraphNode AddCSharpAction<T>(CSharpActionArgs<T> args)
        {
            (args ?? throw new ArgumentNullException(nameof(args))).Validate();

            var aai = new AddedActionInvocation()
            {
                ActionName = args.Name,
                TargetFiles = args.Outputs.Get().Select(o => o.Path).ToArray(),
                Inputs = args.Inputs.Get().Select(i => i.Path).ToArray()
            };

            RegisterAddedAction(aai, args.Inputs, args.Outputs, args.OutputDirectories);
            return default;
        }

        public override NPath[] RegisterFilesToKeepPristine(params NPath[] files)
        {
            // Returns its input unchanged; nothing is protected here.
            return files;
        }
        public override NPath RegisterAllOutputFilesInDirectoryToKeepPristine(NPath directory)
        {
            return directory;
        }

        public override bool HasAction(NPath path)
        {
            // Also true for outputs of write-text actions, which are mapped but not listed in
            // AddedActionInvocations.
            return _targetToAction.ContainsKey(path);
        }

        /// <summary>
        /// Throws when from has no producing action. When to is not produced by any action, the
        /// result is true if from lists to as a direct input or if one of from's dependencies
        /// reaches it. Otherwise to's action must be a direct dependency or be reached through one.
        /// Each recursive step follows a dependency through its first target file only.
        /// </summary>
        public bool DoesDependencyExist(NPath from, NPath to)
        {
            var fromAction = FindAction(from);
            var toAction = FindAction(to);

            if (fromAction == null)
                throw new ArgumentException($"No action found for {from}");

            if (toAction == null)
                return fromAction.HasInput(to) || fromAction.Dependencies.Any(d => DoesDependencyExist(d.TargetFiles.First(), to));

            return fromAction.Dependencies.Contains(toAction) ||
                   fromAction.Dependencies.Any(d => DoesDependencyExist(d.TargetFiles.First(), to));
        }

        public bool DoesDependencyExist(params NPath[] chain)
        {
            // Checks every adjacent pair: for (a, b, c) it needs a to b and b to c. A
            // single-element chain runs no checks and returns true.
            for (int i = 0; i != chain.Length - 1; i++)
            {
                if (!DoesDependencyExist(chain[i], chain[i + 1]))
                    return false;
            }
            return true;
        }
    }
}
