/*
 * Converts a System.Version to and from four protobuf ints through implicit operators. A Version
 * reports -1 for the parts it leaves out, and reading uses those marks to rebuild the same shape
 * of version.
 */
using System;
using ProtoBuf;

namespace MiniReader.Entities.Surrogates
{
    /// <summary>
    /// Stores a System.Version for protobuf; registered in MiniReaderApp.OnCreate. Build and Revision
    /// are -1 where the version leaves them out.
    /// </summary>
    [ProtoContract(UseProtoMembersOnly = true)]
    public class VersionSurrogate
    {
        [ProtoMember(1)]
        public int Major { get; set; }

        [ProtoMember(2)]
        public int Minor { get; set; }

        [ProtoMember(3)]
        public int Build { get; set; }

        [ProtoMember(4)]
        public int Revision { get; set; }

        public static implicit operator VersionSurrogate(Version version)
        {
            if (version == null)
            {
                return null;
            }

            return new VersionSurrogate { Major = version.Major, Minor = version.Minor, Build = version.Build, Revision = version.Revision };
        }

        public static implicit operator Version(VersionSurrogate surrogate)
        {
            if (surrogate == null)
            {
                return null;
            }

            // Version's constructors reject negative parts, so the -1 marks choose the
            // constructor. For example, Major 2, Minor 1, Build -1 gives new Version(2, 1), whose
            // Build reads -1 again.
            if (surrogate.Build < 0)
            {
                return new Version(surrogate.Major, surrogate.Minor);
            }
            // Build set but Revision -1, as in 2.1.5, gives the three-part constructor.
            if (surrogate.Revision < 0)
            {
                return new Version(surrogate.Major, surrogate.Minor, surrogate.Build);
            }
            return new Version(surrogate.Major, surrogate.Minor, surrogate.Build, surrogate.Revision);
        }
    }
}
