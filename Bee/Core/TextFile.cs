/*
 * Registers a write-text action with Backend.Current and returns the same path, so the output can
 * be used directly as an input elsewhere.
 */
using JetBrains.Annotations;
using NiceIO;

namespace Bee.Core
{
    public class TextFile
    {
        public static NPath Setup(NPath path, string contents, string actionName = null)
        {
            Backend.Current.AddWriteTextAction(new WriteTextArgs() { Output = path, Content = contents, Name = actionName});
            return path;
        }
    }
}
