namespace JalvaRa.Interop.Mono.Mac.Keychain
{
    /// <summary>
    /// The Security framework's attribute format code (a 32-bit value). Only the default, 0, is
    /// passed.
    /// </summary>
    enum CSSM_DB_ATTRIBUTE_FORMAT : uint
    {
    }
}
