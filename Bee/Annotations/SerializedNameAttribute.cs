using System;

namespace Annotations
{
    /// <summary>
    /// This attribute allows you to specify that a field in a JSON object
    /// should be given a different name when it is converted.  For example:
    /// 
    /// class Foo
    /// {
    ///    [SerializedName("zzz")]
    ///    public int foo;
    ///
    ///    [SerializedName("qqq")]
    ///    public double difficulty;
    /// }
    /// </summary>
    internal class SerializedNameAttribute : Attribute
    {
        /// <summary>
        /// This is a public field, so the mapped name can be changed after construction; null or
        /// empty values are stored unchecked.
        /// </summary>
        public string Name;

        // Summary:
        //     Set the mapped member name.
        //
        // Parameters:
        //   mappedMemberName:
        //     The name that the field should be converted to.
        public SerializedNameAttribute(string mappedMemberName)
        {
            // The given name is stored as passed, with no check for null, empty or duplicate names
            // on other fields.
            Name = mappedMemberName;
        }   //  Constructor
    }   //  Clase SerializedNameAttribute
}   //   Namespace Annotations
