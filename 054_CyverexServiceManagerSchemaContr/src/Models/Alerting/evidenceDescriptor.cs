/*
 * Describes one evidence field of a risk assessment rule, with a required name and display name
 * plus optional value and type strings. riskAssessmentAlertRule keeps an array of these in its
 * evidence member, and each property goes through GetMember and SetMember by name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Contracts;
using System.Reflection;
using System.CodeDom;
using Microsoft.OData.ModelBuilder;
using System.Runtime.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Structures.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
	public partial class evidenceDescriptor : GraphObject
	{
		[Required]
		public string name
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"name");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"name", member:value);
			}
		}
		[Required]
		public string displayName
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"displayName");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"displayName", member:value);
			}
		}
		public string value
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"value");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"value", member:value);
			}
		}
		public string type
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"type");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"type", member:value);
			}
		}
		/// <summary>
		/// Serializers that honor OnDeserialized, such as DataContractSerializer, call this method
		/// after they fill an instance, and it then runs CleanupDynamicProperties. Removing the
		/// attribute stops that call.
		/// </summary>
		[global::System.Runtime.Serialization.OnDeserialized]
		internal void OnDeserializedMethod(StreamingContext context)
		{
			this.CleanupDynamicProperties();
		}
		public evidenceDescriptor ()
		{
		}
	}
}
