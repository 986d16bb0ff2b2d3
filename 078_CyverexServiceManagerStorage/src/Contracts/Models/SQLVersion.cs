/*
 * Holds SQL Server major version numbers, which are compared against a server's reported major
 * version.
 */
namespace Cyverex.ServiceManager.Storage.Contracts.Models;

public static class SQLVersion
{
    public static int SQL2016 = 13;
    public static int SQL2017 = 14;
    public static int SQL2019 = 15;
}
