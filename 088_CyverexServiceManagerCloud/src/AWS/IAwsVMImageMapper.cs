namespace Cyverex.ServiceManager.Cloud.AWS;

/// <summary>
/// Maps a controller's OS version to the AMI its recovery instance is built from.
/// </summary>
internal interface IAwsVMImageMapper : ICloudVMImageMapper
{
}
