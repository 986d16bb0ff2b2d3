/*
 * Declares password generation from SymbolTypes and a length, plus a recognizable default form.
 */
namespace Cyverex.ServiceManager.Common.Contracts;

public interface IPasswordGenerator
{
    string Generate(SymbolTypes types, int length);
    string GenerateDefault();
    bool IsDefaultGenerated(string password);
}
