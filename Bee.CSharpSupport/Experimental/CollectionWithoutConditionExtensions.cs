/*
 * Extension helpers that pick the highest-scoring element of a sequence and wrap programs as
 * references in a freezable list or set.
 */
using System;
using System.Collections.Generic;
using Bee.Core;
using Bee.DotNet;

namespace Bee.CSharpSupport.Experimental;

public static class CollectionWithoutConditionExtensions
{
    /// <summary>
    /// Ties keep the first item because the comparison is strict; scores 3, 7, 7 return the second
    /// item. An empty sequence, or one where every score is Int32.MinValue, returns default.
    /// </summary>
    public static T MaxBy<T>(this IEnumerable<T> self, Func<T, int> scoreFunc)
    {
        T maxValue = default;
        var maxScore = Int32.MinValue;
        foreach (var item in self)
        {
            var score = scoreFunc(item);
            if (score > maxScore)
            {
                maxScore = score;
                maxValue = item;
            }
        }

        return maxValue;
    }

    public static void Add(this FreezableList<ICSharpReferenceable> collection, params CSharpProgram2[] programs)
    {
        // Each program gets its own new reference wrapper; passing no programs adds nothing.
        foreach (var program in programs)
        {
            collection.Add(new CSharpProgramReference
            {
                Program = program
            });
        }
    }

    public static void Add(this FreezableSet<ICSharpReferenceable> collection, params CSharpProgram2[] programs)
    {
        foreach (var program in programs)
        {
            collection.Add(new CSharpProgramReference
            {
                Program = program
            });
        }
    }
}
