using System;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Backup.Contracts.Models;

/// <summary>
/// Placeholder stored instead of a full linked object, carrying just enough to find it again.
/// </summary>
public class linkRecord : GraphObject
{
    public linkRecord() : base()
    {
        // The objectType is fixed in the constructor so every link record is typed the same way
        // when stored.
        this.Set("objectType", "cyverex.graph.linkRecord");
    }


    /// <summary>
    ///Id of the item
	///</summary>
    [RequiredAttribute]
    public string id
    {
			get
			{
				return this.GetMember<string>("id");
			}
			set
			{
				this.SetMember(value, nameof(id));
			}
    }


    /// <summary>
    ///Name of the item
	///</summary>
    [RequiredAttribute]
    public string name
    {
			get
			{
				return this.GetMember<string>("name");
			}
			set
			{
				this.SetMember(value, nameof(name));
			}
    }


    /// <summary>
    ///Type of the item. Ex. user, group, etc
	///</summary>
    [RequiredAttribute]
    public string type
    {
			get
			{
				return this.GetMember<string>("type");
			}
			set
			{
				this.SetMember(value, nameof(type));
			}
    }


    /// <summary>
    ///System Path of the item. Usually where item was taken from Ex. SystemName/Microsoft.Graph/Users/UserId
	///</summary>
    [RequiredAttribute]
    public string path
    {
			get
			{
				return this.GetMember<string>("path");
			}
			set
			{
				this.SetMember(value, nameof(path));
			}
    }

}
