using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using static Bee.Tools.StringExtensions;
using NiceIO;

namespace Bee.Stevedore.Program
{
    // Usage:
    //   internal class Foo
    //   {
    //     [StringSetting("My.Foo")]
    //     public int MyFoo { get; set; } = 42
    //
    //     // You may add properties that are not advertised by `stevedore config list` or accepted by
    //     // `stevedore config set`:
    //     public bool JohnDoe { get; set; }
    //   }
    //
    // At program startup:
    //   StevedoreConfig.InitializeSettings(typeof(Foo))
    //
    // Thereafter:
    //   StevedoreConfig config = (...some UI code characteristically requiring config values locally and/or relaying them
    //     from and/or to a build driver process that has accepted them from the user via the command line);
    //
    //   // `stevedore config list` simply writes each value to stdout:
    //   string myFoo = config.MyFoo;
    //
    //   // `stevedore config set` asks StevedoreConfig to find a setting by its key and set its current value:
    //   bool fooOk = StevedoreConfig.SetValueFromKey("My.Foo", "42");
    [AttributeUsage(AttributeTargets.Property)]
    internal class StringSettingAttribute : Attribute
    {
        public string Key { get; }

        // True indicates that a setting should not be advertised in help messages or display subcommands (let it be
        // configured only by Stevedore or its tooling/wrappers.)
        public bool IsImplicit { get; set; } = false;

        // By ensuring that upon editing an inherited property we reserialize the concrete product of the inheritance
        // (instead of populating the config file with a new property just for one single field that's definitely going
        // to be hand-edited when set), we facilitate treating `stevedore-config.yaml` as a definitive reference of all
        // configurable behavior along with the means for modifying it.  It also makes it easier for us to write very
        // simple code when handling cross-references, because as a general rule of thumb we expect to find a valid
        // value for each property when loading the config file from disk.
        //
        public string InheritedFrom { get; set; }

        public StringSettingAttribute(string key)
        {
            Key = key;
        }

        /// <summary>
        /// The base setting keeps the text as it is. Subclasses return a typed value or throw with
        /// a message that is shown to the user.
        /// </summary>
        public virtual object Parse(StevedoreConfig config, string text)
        {
            return text;
        }

        public virtual object ConformList(IList list)  // only called when a "SingleValueByDefault" property is assigned multiple string values by the user
        {
            return list;
        }

        /// <summary>
        /// The output should parse back to an equal value through Parse, since settings are written
        /// as text and later read back.
        /// </summary>
        public virtual string Stringify(object value)
        {
            return value.ToString();
        }
    }

    internal class BoolSettingAttribute : StringSettingAttribute
    {
        public BoolSettingAttribute(string key) : base(key)
        {
        }

        public override object Parse(StevedoreConfig config, string text)
        {
            // The match is exact and case-sensitive, so "True" or " true" throws.
            if (text == "false")
                return false;
            if (text == "true")
                return true;

            throw new Exception(@"must be 'true' or 'false'");
        }

        public override string Stringify(object value)
        {
            return ((bool) value) ? "true" : "false";
        }
    }

    internal class HttpHeaderSettingAttribute : StringSettingAttribute
    {
        // Can't distinguish between 'Header' and 'TrimmedHeader' because configured header values are treated as
        // opaque strings deserving no special treatment here. (Proper HTTP header format requires that there be no
        // spaces before the colon and a single space following it.)
        //
        public HttpHeaderSettingAttribute(string key) : base(key)
        {
        }

        public override object Parse(StevedoreConfig config, string text)
        {
            // An empty value is allowed without a colon, meaning no header is set. Any other text
            // only needs some ':', and nothing else about it is checked.
            if (text == "")
                return text;
            if (text.IndexOf(':') == -1)
                throw new Exception(@"must contain a ':'");

            return text;
        }
    }

    internal class HttpStatusSettingAttribute : StringSettingAttribute
    {
        public HttpStatusSettingAttribute(string key) : base(key)
        {
        }

        public override object Parse(StevedoreConfig config, string text)
        {
            int parsed;
            // NumberStyles.None rejects signs, spaces and separators, so "+200" and " 404" fail.
            // The range check makes sure exactly three digits are accepted.
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) && parsed >= 100 && parsed <= 999)
                return parsed;
            else
                throw new Exception(@"must be a three-digit integer");
        }
    }

    internal class NonNegativeIntegerSettingAttribute : StringSettingAttribute
    {
        public NonNegativeIntegerSettingAttribute(string key) : base(key)
        {
        }

        public override object Parse(StevedoreConfig config, string text)
        {
            int parsed;
            // Because of NumberStyles.None, a leading '-' never parses, and values above
            // int.MaxValue fail in TryParse.
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) && parsed >= 0)
                return parsed;
            else
                throw new Exception(@"must be a non-negative integer");
        }
    }

    // Within each object, Path properties are expected to be confined to one of two subfolders:
    //
    //   cache\produced\<obj>\** => shared read/write area for coordinated cooperation among (author's) processes and (user's) consuming projects
    //   cache\author\<obj>\**   => private read/write area for author's internal coordinated cooperation among bootstrappers and helper processes
    //  
    // (Consumed Stevedore artifacts are not available as config settings: they're located in side-by-side folders
    // located by a given path setting.)
    //
    // Consequently Path settings are intended to be relative to the config object type's subfolder by default: if
    // said object is the result of a stevedore config file, then the Path settings follow the convention above.
    //
    // Above that, Path settings support the tilde prefix to refer to the HomeFolder.
    //
    internal class PathSettingAttribute : StringSettingAttribute
    {
        public PathSettingAttribute(string key) : base(key)
        {
        }

        public override object Parse(StevedoreConfig config, string text)
        {
            // Only "~/" or "~\" is expanded, so "~user" stays literal. If HomeFolder is null, the
            // "~" is dropped and the rest, starting with the separator, is kept.
            if (text.StartsWithOrdinal("~/") || text.StartsWithOrdinal("~\\"))
                text = config.HomeFolder?.ToString() + text.Substring(1);

            // Empty text maps to null rather than to an empty NPath, so an unset path can be told
            // apart. Stringify writes that null back as empty text.
            return text != "" ? new NPath(text) : null;
        }

        public override string Stringify(object value)
        {
            return ((NPath) value)?.ToString() ?? "";
        }
    }

    internal class TelemetrySettingAttribute : StringSettingAttribute
    {
        public TelemetrySettingAttribute(string key) : base(key)
        {
        }

        public override object Parse(StevedoreConfig config, string text)
        {
            switch (text)
            {
                case "none":
                    return TelemetryLevel.None;
                case "anonymous":
                    return TelemetryLevel.Anonymous;
                case "full":
                    return TelemetryLevel.Full;
                default:
                    // Any text other than the three lowercase words throws, including "None" or
                    // "".
                    throw new Exception(@"falling back to ""none""");
            }
        }

        public override string Stringify(object value)
        {
            // This lowercases the enum member name, so it round-trips through Parse only while the
            // members are named None, Anonymous and Full.
            return value.ToString().ToLowerInvariant();
        }
    }

    // A URL assigned through the user's config file can be either an origin-only URL or one that contains a path.
    // If set as a default value in `Config*.cs`, it's expected to be an origin-only URL (and thus have its .OriginOnly
    // property set to true.) It is furthermore brought to a standard canonical as obtained by C# `System.Uri.ToString()`.
    //
    internal class UrlSettingAttribute : StringSettingAttribute
    {
        public bool OriginOnly { get; set; } = false;

        public UrlSettingAttribute(string key) : base(key)
        {
        }

        public override object Parse(StevedoreConfig config, string text)
        {
            // An empty string skips Conform and is kept as an empty value.
            return text == "" ? text : Conform(text, OriginOnly);
        }

        public static string Conform(string url, bool originOnly)
        {
            // It is not safe to assume that just because the string begins with, say, "https://", that it represents a
            // syntactically valid and correct URL,so we do not attempt to create one here and return that; but we do
            // validate URI syntax if nothing else.
            //
            if (!url.StartsWithOrdinal("http://") && !url.StartsWithOrdinal("https://"))
                throw new FormatException(@"unsupported URL; must start with 'http://' or 'https://'");

            // Fragments are out of bounds because the URLs are used for URL strings in query parameters (does not work)
            //
            // Whitespace and control characters are just out of bounds, and interior spaces at least do not work with
            // the CI system's `--artifact=` argument.
            //
            foreach (char c in url)
            {
                if (c == '#')
                    throw new FormatException(@"URL may not contain a fragment");
                // This covers character 127 and everything below space, including tab and newline.
                if (c == ' ' || c == 127 || c < ' ')
                    throw new FormatException(@"URL may not contain whitespace or ASCII control characters");
            }

            int offsetOfReferenceSlash = url.IndexOf('/', "https://".Length);
            int offsetOfQueryOperator = url.IndexOf('?');

            if (originOnly && offsetOfReferenceSlash != -1)
            {
                // A lone trailing slash after the host is dropped so the result matches the form
                // that has the slash stripped below.
                if (offsetOfReferenceSlash == url.Length - 1)
                    url = url.Substring(0, url.Length - 1);
                else
                    throw new FormatException(@"URL may not contain a path");
            }

            if (!originOnly)
            {
                if (offsetOfReferenceSlash == -1 || offsetOfQueryOperator != -1 && offsetOfReferenceSlash >= offsetOfQueryOperator)
                    throw new FormatException(@"a slash must follow the hostname");
            }

            string canonical = null;
            try
            {
                canonical = new Uri(url).ToString();
                if (originOnly)
                    canonical = canonical.StripEnd("/");
            }
            catch (UriFormatException)
            {
            }

            if (url != canonical)
                throw new FormatException(@"bad URL syntax");

            return url;
        }
    }
}
