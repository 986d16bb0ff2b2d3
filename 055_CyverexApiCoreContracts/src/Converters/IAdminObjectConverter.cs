/*
 * Converts between admin and graph objects both ways; only conversion to graph takes a context.
 */
namespace Cyverex.Api.Core.Contracts.Converters
{
    public interface IAdminObjectConverter<TAdminObject, TGraphObject>
    {
        TGraphObject ConvertToGraphObject(TAdminObject adminObject, IConverterContext convertContext);

        TAdminObject ConvertToAdminObject(TGraphObject graphObject);
    }
}
