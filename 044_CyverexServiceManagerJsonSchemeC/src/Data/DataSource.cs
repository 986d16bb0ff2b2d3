using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Data;

/// <summary>
/// This class is for making datasource.
/// </summary>
public class DataSource
{
    /// <summary>
    /// Url need to be set for Ajax request in specific method.
    /// </summary>
    public string Url { get; set; } = default!;
    /// <summary>
    /// If there are two or more datasource it will help to recognize.
    /// for example; customer.customerid.
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// Path that you want to complete in request.
    /// it would be Path for collection.
    /// </summary>
    public string? Path { get; set; }
    /// <summary>
    /// If it is nullOrEmpty it will be object-stringTable.
    /// </summary>
    public string? ObjectType { get; set; }
    /// <summary>
    /// Filter string passed with the request to Url.
    /// </summary>
    public string? Filter { get; set; }
    /// <summary>
    /// Property Name of list.
    /// </summary>
    public string? SelectPropertyName { get; set; }
}
