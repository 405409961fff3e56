/*
 * Base for top-level commands. Each supplies a name, abbreviation and description, may supply
 * Mono.Options option definitions (none by default), and runs asynchronously with its arguments.
 */
using System.Threading.Tasks;
using JetBrains.Annotations;
using Mono.Options;

namespace Bee.Core
{
    [UsedImplicitly]
    public abstract class TopLevelBeeCommand
    {
        public abstract string Name { get; }
        public abstract string Abbreviation { get; }
        public abstract string Description { get; }
        public virtual OptionSet Options => null;

        public abstract Task Execute(string[] args);
    }
}
