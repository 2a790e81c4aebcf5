/// Version and payload hash of this build.
internal static class Build {
  public const string Version = "1.6.1";
  /// <summary>
  /// Uppercase hex of a 32-byte SHA-256 digest, 64 characters.
  /// </summary>
  public const string PayloadSha256 = "CDB5E7598DAD9576CB35A164BC8A351FA4145F036790A91933353E7AAD5ADAE6";
}
