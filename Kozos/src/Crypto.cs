/*
 * Declares two enums: four members named after hash algorithms, and two more.
 */
using System.Security.Cryptography;

namespace Quameno
{
    public enum CryptoTipus
    {
        MD5,
        MD5Salt,
        SHA512,
        SHA512Iteracio
    }

    public enum LogTipus
    {
        Program,
        Adat
    }
}
