using System.Collections.Generic;
using System.ServiceModel;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.PolicyManager.Common.Proxies
{
    /// <summary>
    /// Database query proxy: runs a query on one of the service's databases; the calls forward to the WCF channel
    /// as the other proxies of this namespace do.
    /// </summary>
    public class DbManagerClient : ClientBase<IDbManager>, IDbManager, IAdminPrincipalClient
    {
        public DbManagerClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }

        public List<List<PpObjVals>> QuerySql(DbType dbType, string sql)
        {
            return base.Channel.QuerySql(dbType, sql);
        }
    }
}
