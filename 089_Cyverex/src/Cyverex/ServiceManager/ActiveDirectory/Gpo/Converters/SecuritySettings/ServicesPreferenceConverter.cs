/*
 * Turns one Services preference item from a group policy into a typed gpoServicesPreference
 * record, filed under the control panel preferences subsection. The base converter supplies the
 * item's dynamic properties, and every field is read from their Attributes member. GetXmlTag
 * returns a fixed element tag for these items.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using System.Diagnostics.CodeAnalysis;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;
/// <summary>
/// Only the service-specific mapping and the tag live here.
/// </summary>
internal class ServicesPreferenceConverter : PreferenceCommonConverterBase
{
	/// <inheritdoc />
	public ServicesPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
		: base(log, jsonSerializer)
	{
	}

	/// <inheritdoc />
	public override string SubsectionName => ResPath.PreferencesControlPanel;

	/// <inheritdoc />
	protected override gpoPreference ConvertPreference(object input, IGpoSettingContext context, dynamic actualProperties,
		dynamic attributes)
	{
		var props = actualProperties.Attributes;
		// Most keys are produced by nameof on the target property, so renaming a model property
		// changes the attribute looked up. The exceptions are serviceName, "interact", "program"
		// and "append". name is read as a direct dynamic member rather than through Get.
		var result = new gpoServicesPreference
		{
			name = props.serviceName,
			startupType = Get<preferenceStartupType?>(props, nameof(gpoServicesPreference.startupType)),
			serviceAction = Get<preferenceServiceAction?>(props, nameof(gpoServicesPreference.serviceAction)),
			timeout = Get<int?>(props, nameof(gpoServicesPreference.timeout)),
			accountName = Get<string>(props, nameof(gpoServicesPreference.accountName)),
			interactWithDesktop = ConvertPrefYesNo(props, "interact"),
			firstFailure = Get<preferenceFailureAction?>(props, nameof(gpoServicesPreference.firstFailure)),
			secondFailure = Get<preferenceFailureAction?>(props, nameof(gpoServicesPreference.secondFailure)),
			thirdFailure = Get<preferenceFailureAction?>(props, nameof(gpoServicesPreference.thirdFailure)),
			resetFailCountDelay = Get<int?>(props, nameof(gpoServicesPreference.resetFailCountDelay)),
			restartServiceDelay = Get<int?>(props, nameof(gpoServicesPreference.restartServiceDelay)),
			restartComputerDelay = Get<int?>(props, nameof(gpoServicesPreference.restartComputerDelay)),
			runProgram = Get<string>(props, "program"),
			args = Get<string>(props, nameof(gpoServicesPreference.args)),
			appendFailCountToEndOfCommandLine = ConvertPrefYesNo(props, "append"),
		};

		return result;
	}

	/// <inheritdoc />
	[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "For consistency")]
	protected override string GetXmlTag(object value)
	{
		// The tag is the same for every value; the parameter exists only to match the override.
		return "NTService";
	}
}
