using System.Reflection;

namespace Privenex.LoginAfipWebV2.Helpers
{
    public static class MethodBaseExtensions
    {
        /// <summary>
        /// The name of the method the code is written in: inside an async method the current method is
        /// the state machine's MoveNext, whose declaring type is named &lt;Method&gt;d__N.
        /// </summary>
        public static string GetDeclaringName(this MethodBase Method)
        {
            string TypeName = Method.DeclaringType?.Name ?? string.Empty;
            int End = TypeName.IndexOf('>');
            return TypeName.StartsWith("<") && End > 1 ? TypeName.Substring(1, End - 1) : Method.Name;
        }
    }
}
