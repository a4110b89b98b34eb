/*
 * The patched clients that earlier CordPlus releases wrote, as lowercase SHA-256 hex, so Inspect
 * still accepts a client that one of them patched. Release 1.0.0 is the first, so none are listed.
 */

/// <summary>Patched-client hashes made by earlier releases.</summary>
static class ReleaseHistory {
    internal static readonly string[] Hashes = new string[0];
}
