/*
 * Runs SQL text against the database chosen by DbType and returns nested lists of PpObjVals.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Collections.Generic;
    using System.ServiceModel;


    [ServiceContract(Namespace = "http://Cyverex.PolicyManager")]
    public interface IDbManager
    {
        [OperationContract]
        List<List<PpObjVals>> QuerySql(DbType dbType ,string sql);
    }
}
