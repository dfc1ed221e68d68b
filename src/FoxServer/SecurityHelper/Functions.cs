/*
 * Declares Functions as a static class in the global namespace with no members.
 */
using System.Security.Cryptography;

public static class Functions
{
}
