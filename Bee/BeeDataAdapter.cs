using System;
using System.Collections.Generic;

namespace Bee
{
    /// <summary>
    /// Named values handed to an action or a statement; names are matched case-insensitively.
    /// </summary>
    public class BeeDataAdapter : Dictionary<string, object>
    {
        public BeeDataAdapter() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
