/*
 * Enumerates update error kinds, from missing releases through hash, archive and install failures.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace IxtaTix
{
    public enum UpdateErrorKind { NoReleases, Network, BadManifest, Rejected, Hash, Archive, Install, Cancelled }
}
