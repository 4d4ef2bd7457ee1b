/*
 * Byte-sized enum naming three proxy authentication modes, with spaced numeric values.
 */
namespace templates
{
    public enum ProxyAuthTypes : byte
    {
        Anonymous = 0,
        LoginPass = 10,
        SourceIP = 20,
    }

}
