using System.Reflection;

namespace Needle
{
    /// <summary>Who Needle is, and what to tell servers when we make a request.
    /// Every service we query is a free service run by someone, and the industry-standard
    /// courtesy with free services is a User-Agent the operator can reach. This is the one
    /// place the version and the contact pair live, so requests all be honest and uniform.</summary>
    public static class NeedleIdentity
    {
        public const string Contact = "contact@mail.example";

        /// <summary>Program version, with no leading v.</summary>
        public static string Version
        {
            get
            {
                var v = Assembly.GetEntryAssembly()?.GetName().Version;
                return v == null ? "0.1" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        /// <summary>MusicBrainz, Cover Art Archive, Wikipedia, Last.fm and Nominatim all
        /// accept `product (contact)` and nothing more is required. Example: Needle/1.0.18 (contact@mail.example)</summary>
        public static string UserAgent => $"Needle/{Version} ({Contact})";
    }
}
