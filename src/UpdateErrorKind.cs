/*
 * Lists the ways an update can fail, from finding releases through installation to cancellation.
 */
namespace IxtaTix;

public enum UpdateErrorKind { NoReleases, Network, BadManifest, Rejected, Hash, Archive, Install, Cancelled }
