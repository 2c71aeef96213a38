/*
 * Attaches an integer version, parsed from a string, to interfaces, exposing it as a settable
 * property and as its string form.
 */
using System;

namespace IXVEVO
{
    [AttributeUsage(AttributeTargets.Interface)]
    public class VersionAttribute : Attribute
    {
        private int version;

        public VersionAttribute(string versionString)
        {
            // If the string isn't a valid Int32, the exception is swallowed and the version stays
            // 0.
            try
            {
                version = Convert.ToInt32(versionString);
            }
            catch
            {
            }
        }

        public int Version
        {
            get { return version; }
            set { version = value; }
        }

        public override string ToString()
        {
            return version.ToString();
        }
    }
}
