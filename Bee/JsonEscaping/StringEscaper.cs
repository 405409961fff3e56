namespace JsonEscaping
{
    /// <summary>
    /// This class can be used to convert strings to escaped strings.
    /// Quotes, backslashes and the control characters
    /// \b \t \n \f \r are written with escape techniques.
    /// </summary>
    internal static class StringEscaper
    {
        /// <summary>
        /// Converts the passed in string into a string which is
        /// escaped as per the rules for escaping C# strings and chars.
        /// </summary>
        /// <param name="s">The plain text string that should be converted
        /// to a literal escaped string.</param>
        /// <returns>A literal escaped string which matches
        /// the original parameter.</returns>
        public static string Escape(string s)
        {
            // The StringWriter is disposed after its text is read, so the result must be taken
            // inside the using block.
            using (System.IO.StringWriter writer = new System.IO.StringWriter())
            {
                // A null writer is not checked here; the per-character calls only reach it when
                // the string has at least one character.
                WriteEscaped(writer, s);

                return writer.ToString();
            }
        }   //  Metodo Escape()

        /// <summary>
        /// Converts the passed in character into a string which is
        /// escaped as per the rules for escaping C# strings and chars.  This
        /// method handles ', ", \, \b, \t, \n, \f and \r.
        /// </summary>
        /// <param name="writer">The output writer where the data should be printed.</param>
        /// <param name="c">The character which needs to be converted.</param>
        public static void WriteEscapedChar(System.IO.TextWriter writer, char c)
        {
            // Every character not listed below is written unchanged, including other control
            // characters and non-ASCII text, so the output is only escaped for these eight cases.
            switch (c)
            {
                // Both quote kinds are handled here, so the same routine serves single-quoted char
                // literals and double-quoted string literals.
                case '\'':   writer.Write(Literals.Base64Utf16Decoder.Decode("JwA=")); break;
                case '\\':   writer.Write(Literals.Base64Utf16Decoder.Decode("XABcAA==")); break;
                case '\b':   writer.Write(Literals.Base64Utf16Decoder.Decode("XABiAA==")); break;
                case '\t':   writer.Write(Literals.Base64Utf16Decoder.Decode("XAB0AA==")); break;
                case '\n':   writer.Write(Literals.Base64Utf16Decoder.Decode("XABuAA==")); break;
                case '\f':   writer.Write(Literals.Base64Utf16Decoder.Decode("XABmAA==")); break;
                case '\r':   writer.Write(Literals.Base64Utf16Decoder.Decode("XAByAA==")); break;
                case '\"':   writer.Write(Literals.Base64Utf16Decoder.Decode("XAAiAA==")); break;
                // Each call writes the character straight to the writer, so the caller controls
                // buffering and where output goes.
                default:    writer.Write(c); break;
            }   //  fin switch
        }   //  Metodo WriteEscapedChar()

        /// <summary>
        /// Converts the passed in string into a string which is
        /// escaped as per the rules for escaping C# strings and chars.  This
        /// method handles ', ", \, \b, \t, \n, \f and \r.
        /// </summary>
        /// <param name="writer">The output writer where the data should be printed.</param>
        /// <param name="s">The string which should be converted.</param>
        public static void WriteEscaped(System.IO.TextWriter writer, string s)
        {
            // A null string writes nothing, so Escape(null) returns an empty string rather than
            // throwing; an empty string also yields no output.
            if (s != null)
                for (int i = 0; i < s.Length; i++)
                    WriteEscapedChar(writer, s[i]);
        }   //  Metodo WriteEscaped()
    }   //  Clase StringEscaper
}   //  Namespace JsonEscaping
