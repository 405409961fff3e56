/*
 * Extension overloads let a path, or a function computing a path from a config, be added to a
 * conditional collection of deployables. Each one converts the path to a DeployableFile and
 * forwards it, with its condition if one is given, to the collection's own Add.
 */
using NiceIO;
using System;

namespace Bee.Core
{
    public static class ValueWithConditionsExtensions
    {
        public static void Add<TConfig>(this ValueWithConditions<IDeployable, TConfig> collection, Func<TConfig, NPath> valueDependingOnConfig)
        {
            // The conversion is deferred and runs each time the function is evaluated for a
            // config.
            collection.Add(c => (DeployableFile)valueDependingOnConfig(c));
        }

        public static void Add<TConfig>(this ValueWithConditions<IDeployable, TConfig> collection, Func<TConfig, bool> condition, Func<TConfig, NPath> valueDependingOnConfig)
        {
            collection.Add(condition, c => (DeployableFile)valueDependingOnConfig(c));
        }

        public static void Add<TConfig>(this ValueWithConditions<IDeployable, TConfig> collection, Func<TConfig, bool> condition, NPath value)
        {
            // Here the path is converted once, when it is added.
            collection.Add(condition, (IDeployable)(DeployableFile)value);
        }

        public static void Add<TConfig>(this ValueWithConditions<IDeployable, TConfig> collection, NPath value)
        {
            collection.Add((IDeployable)(DeployableFile)value);
        }
    }
}
