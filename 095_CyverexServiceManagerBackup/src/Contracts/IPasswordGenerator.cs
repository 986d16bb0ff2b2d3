/*
 * Declares the password generation contract and the flag set that chooses which character groups a
 * generated password draws from.
 */
using System;

namespace Cyverex.ServiceManager.Backup.Contracts
{
    public interface IPasswordGenerator
    {
        string Generate(SymbolTypes types, int length);
    }

    [Flags]
    public enum SymbolTypes : byte
    {
        Latin = 1,
        Numbers = 1 << 1,
        Special = 1 << 2,
        Upper = 1 << 3,
        Lower = 1 << 4,
        All = Latin | Numbers | Special | Upper | Lower
    }
}
