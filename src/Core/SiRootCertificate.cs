/*
 * Holds an embedded root certificate as Base64 DER text and hands it out in two forms. The text is
 * decoded once, on the first call to Load or Der, and both share the decoded bytes. Load wraps
 * them in a new certificate object on each call, while Der returns a copy so no caller can alter
 * the shared array.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace TriMesh.Core;

/// <summary>
/// The root CA certificate that bridge certificates chain to, embedded so a
/// client can validate a bridge without changes to the OS trust store.
/// </summary>
public static class SiRootCertificate
{
    /// <summary>
    /// Uppercase hex with no separators: 64 characters, the width of a 32-byte SHA-256 digest.
    /// </summary>
    public const string Sha256Fingerprint =
        "FE7825F4BE10C8323BE17366020C78F64E7BD8CC381C6D5A6F329CC3AEEF9C0A";

    /// <summary>
    /// Base64 DER of the root certificate; use Load() for a ready X509Certificate2.
    /// </summary>
    private const string Base64 =
        "MIIFnTCCA4WgAwIBAgIUQ+C+yo0/UpvfKI95NyIE2o8v+2wwDQYJKoZIhvcNAQELBQAwVjELMAkGA1UEBhMCVVMxCzAJBgNV" +
        "BAgMAlRYMRowGAYDVQQKDBFTY3JlZW5Jbm5vdmF0aW9uczEeMBwGA1UEAwwVc2NyZWVuaW5ub3ZhdGlvbnMuY29tMB4XDTI2" +
        "MDYwODEzNTgzMVoXDTQxMDYwNDEzNTgzMVowVjELMAkGA1UEBhMCVVMxCzAJBgNVBAgMAlRYMRowGAYDVQQKDBFTY3JlZW5J" +
        "bm5vdmF0aW9uczEeMBwGA1UEAwwVc2NyZWVuaW5ub3ZhdGlvbnMuY29tMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKC" +
        "AgEAml6UVBM3H2PTUv6b1eQXLZ8KlP/QYJ+erM75LAA9S0nGnFM6b2zc0XJ3G7EH1Wwe0tUBafte5Ad1WahSnzqDXRcQH690" +
        "grt3bhE1qHyxTFD0B3jTvCh/ZpNtUQsdDEQvT6Vsg3FbuuYAO/1Ulkn8ynhp0Z5SenmDbyq2RKJ3TxQAJCJFi3MUbu8wZFql" +
        "R+Ohd/T2e9s7gMaAx8r5OI57DNRlBCqEMoMC6KN6mQ7AvGo5euQkOjpb/wRfTKfH46BaLD2jnIYVlAXUlME/T/9q99UJzWkZ" +
        "SMWgG7bY142H6iI3cDRG8HjPEqSLvHa2of4BtKGyoJXEOhE/bxF+BppoF4bp7hGbwxqZQ0smf4kO69K+HOwNRX4B4F+3rSQv" +
        "GCvM9pUiwlC/ZgKHU5iMOiyApTBIGJqN2VoYzCs8yAFYA9UeKzz8kY9iH07Tme0yXDzbOt+pqsKtMOoCsW1N9gAU9WKyCV6b" +
        "dbtKKWypqjq4IRPXE5yBFn4+fwwIwgDD98mENcIZFAhn3DY1mlZVo68EoUxhYt0/sf7P2v+R2vMPY8VWCmIJK4QTCx5D1bjr" +
        "NgySQwaPf7AH3ipVrcbCdRFxrec+oxDTOH+52o4syMvg6khO13sNN99OZ8qeL3NPxE7bptVF+5sK4GoOTZJ7DaCydyrwWnIt" +
        "dp0Ga/v2bRKjaGsCAwEAAaNjMGEwHQYDVR0OBBYEFBTqteusZtDk3beMr9IoSnCrUn3wMB8GA1UdIwQYMBaAFBTqteusZtDk" +
        "3beMr9IoSnCrUn3wMA8GA1UdEwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgEGMA0GCSqGSIb3DQEBCwUAA4ICAQAFpX+zahUk" +
        "RKA1posdPG2c6mrSa12CKlDeTVsa0K1Xeu6wZGDrCruiPLHa6nFWXOjBMjRMsXofjm1DtM8vdFypPV1r4zvlENnWdMZ3Af8g" +
        "TIUkh3qLVIrVl2P5sCduV7uJwFpKEmEFG23wOUnIwui6DUrDrSmlh9ocpviZv9vGzrp1kvqfB19PFz3+7DjiNGiyRoVpYppK" +
        "n7B6Tlvju+axsJs1dKeDZYOJeB1BxsiuQ9XqFd9AwLl6HuQB//C7EZ7+IZFY5uamoC3ot6BludoIf6hqVP4dlFc56JIUBuRW" +
        "gSHsOsH7Ma39L7GEu8wQ1FhDTNl5/RAh0MsmpexfG925G589IpO+I+N02l0KmHxiBXrG8NmYeVPi1vE7q5w7Z+jOWtYUR5yG" +
        "QmQj/J93fciMBs/jwOQmVT9yAd4wPxvQTLHdCpfnLtldJQNrT2N/qxT+0UhXYximRQqAPmIYt8ZMz8A9fONTxK6IeZFbGsF2" +
        "PUSNHpcFY3+4lXahUsmaiJEU95EkB04nD7DzMHcH9K44oO9SdRqpIboqTy5t8ugXLf/Ujd51NqfrxCuTF/REOPhs1LkKcUFS" +
        "SjFuKBAdNNWJRgL8m/5mHtr1DuhJ4lTQKo/LZs5VDyWJM1Ct0AkImcl8AZ22eyl5zFtAZyC9gyEjZJArviFmYjzk4CqOlXdL" +
        "hg==";

    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first callers decode only once. If the
    /// text were malformed, the FormatException would be cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<byte[]> der = new(static () => Convert.FromBase64String(Base64));

    /// <summary>
    /// Each call returns a new X509Certificate2 that the caller owns and should dispose. The cached
    /// bytes underneath are not touched.
    /// </summary>
    public static X509Certificate2 Load() => new(der.Value);

    /// <summary>Raw DER bytes (copy; do not mutate the cached array).</summary>
    public static byte[] Der => (byte[])der.Value.Clone();
}
