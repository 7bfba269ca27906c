namespace Privevex.NLWSMAPI { 
/// <summary>
/// Key type
/// </summary>
public enum KeyType
{
    /// <summary>
    /// Cast from the certificate's key type byte with no range check.
    /// </summary>
    UNDEFINED = 0,
    RSA2048 = 1,
    ECC256 = 2
};
}
