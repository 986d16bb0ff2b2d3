/*
 * Presents one EC2 instance through the Azure-shaped IVirtualMachineFacade, translating EC2 states
 * into Azure PowerState and SSM output into RunCommandResultInner. Properties read the Instance
 * snapshot passed in, and RefreshAsync updates only its State. Start and deallocate send the EC2
 * request, then poll RefreshAsync through AsyncHelper until the target state appears.
 * RunPowerShellScriptAsync first waits for the SSM agent to report Online, then sends the wrapped
 * script with AWS-RunPowerShellScript and polls the invocation until it reaches a terminal status.
 * FindInCFStackAsync builds a facade from an instance located by its Name and stack tags.
 */
using Amazon.Runtime;
using Cyverex.ServiceManager.Resources;
using log4net;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using MoreLinq;
using System.Text;

namespace Cyverex.ServiceManager.Cloud.AWS
{
    using Cyverex.ServiceManager.Common.Contracts.Extensions;
    public class AwsVirtualMachineFacade : IVirtualMachineFacade
    {
        private readonly Amazon.EC2.Model.Instance _vm;
        private readonly AwsRegionalConnection _connection;
        private readonly Amazon.EC2.AmazonEC2Client _ec2Client;
        private readonly ILog? _logger;
        /// <summary>
        /// Stopped and Terminated both map to Deallocated, and Stopping and ShuttingDown both map
        /// to Deallocating. This means DeallocateAsync also completes for a terminated instance.
        /// </summary>
        private static readonly Dictionary<Amazon.EC2.InstanceStateName, PowerState> _stateMap = new()
        {
            { Amazon.EC2.InstanceStateName.Pending, PowerState.Starting },
            { Amazon.EC2.InstanceStateName.Running, PowerState.Running },
            { Amazon.EC2.InstanceStateName.Stopped, PowerState.Deallocated },
            { Amazon.EC2.InstanceStateName.Stopping, PowerState.Deallocating },
            { Amazon.EC2.InstanceStateName.Terminated, PowerState.Deallocated },
            { Amazon.EC2.InstanceStateName.ShuttingDown, PowerState.Deallocating }
        };
        /// <summary>
        /// These statuses count as finished just like Success. Polling stops and their output is
        /// returned rather than thrown.
        /// </summary>
        private static readonly HashSet<string> _failedCommands = new()
        {
            Amazon.SimpleSystemsManagement.CommandInvocationStatus.Cancelled.Value,
            Amazon.SimpleSystemsManagement.CommandInvocationStatus.Failed.Value,
            Amazon.SimpleSystemsManagement.CommandInvocationStatus.TimedOut.Value
        };

        public AwsVirtualMachineFacade(Amazon.EC2.Model.Instance vm, AwsRegionalConnection connection, ILog? logger)
        {
            _connection = connection;
            // Each facade builds its own EC2 client from the regional connection.
            _ec2Client = _connection.CreateEC2Client();
            _vm = vm;
            _logger = logger;
        }

        public string Id => _vm.InstanceId;

        public string VMId => _vm.InstanceId;

        /// <summary>
        /// Falls back to the instance id when there is no Name tag; ComputerName uses the same
        /// rule.
        /// </summary>
        public string Name => _vm.Tags.FirstOrDefault(x => x.Key == "Name")?.Value ?? _vm.InstanceId;

        public string ComputerName => _vm.Tags.FirstOrDefault(x => x.Key == "Name")?.Value ?? _vm.InstanceId;

        public string? ResourceGroupName => _vm.Tags.FirstOrDefault(x => x.Key == "ResourceGroup")?.Value;

        public PowerState? PowerState => _stateMap.TryGetValue(_vm.State.Name, out var state) ? state : null;

        public string? Size => _vm.InstanceType?.Value;

        /// <summary>
        /// The array holds zero or one entry, depending on whether the snapshot has a public
        /// address.
        /// </summary>
        public string?[]? PublicIPAddresses => new[] { _vm.PublicIpAddress }.Where(a => a != null).ToArray();

        /// <summary>
        /// Null when the snapshot has no NetworkInterfaces list; otherwise it holds the non-null
        /// private address of each interface.
        /// </summary>
        public string?[]? PrivateIPAddresses => _vm.NetworkInterfaces?.Select(x => x.PrivateIpAddress).Where(a => a != null).ToArray();

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            await _ec2Client.StartInstancesAsync(new Amazon.EC2.Model.StartInstancesRequest { InstanceIds = new List<string> { _vm.InstanceId } }, cancellationToken);
            // Each poll re-describes the instance, because PowerState reads only the cached
            // snapshot. The 10-minute and 3-second spans are passed to AsyncHelper.
            await AsyncHelper.WaitForOperationAsync(async() =>
            {
                await RefreshAsync(cancellationToken);
                return PowerState == Microsoft.Azure.Management.Compute.Fluent.PowerState.Running;
            }, TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(3), cancellationToken);
        }

        public async Task DeallocateAsync(CancellationToken cancellationToken = default)
        {
            // Stops the instance rather than terminating it, and waits for Stopped, which maps to
            // Deallocated.
            await _ec2Client.StopInstancesAsync(new Amazon.EC2.Model.StopInstancesRequest { InstanceIds = new List<string> { _vm.InstanceId } }, cancellationToken);
            await AsyncHelper.WaitForOperationAsync(async () =>
            {
                await RefreshAsync(cancellationToken);
                return PowerState == Microsoft.Azure.Management.Compute.Fluent.PowerState.Deallocated;
            }, TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(3), cancellationToken);
        }

        public async Task RefreshAsync(CancellationToken cancellationToken = default)
        {
            var response = await _ec2Client.DescribeInstancesAsync(new Amazon.EC2.Model.DescribeInstancesRequest
            {
                InstanceIds = new List<string> { _vm.InstanceId }
            }, cancellationToken);

            // Only State is copied into the snapshot, so tags and IP addresses keep their original
            // values. If EC2 returns no instance, the state stays unchanged.
            var result = response.Reservations?.SelectMany(x => x.Instances)?.FirstOrDefault();
            if(result != null)
            {
                _vm.State = result.State;
            }
        }

        /// <summary>
        /// The EC2 query requires the Name tag to equal name and both the ResourceGroup and
        /// CloudFormation stack-name tags to equal stack. The results are then re-checked in memory
        /// for Name and stack-name. It returns a facade for the first match, or null.
        /// </summary>
        public static async Task<IVirtualMachineFacade?> FindInCFStackAsync(string name, string stack, AwsRegionalConnection connection, ILog? logger, CancellationToken cancellationToken = default)
        {
            var ec2Client = connection.CreateEC2Client();
            var response = await ec2Client.DescribeInstancesAsync(new Amazon.EC2.Model.DescribeInstancesRequest
            {
                Filters = new List<Amazon.EC2.Model.Filter>
                {
                    new Amazon.EC2.Model.Filter
                    {
                        Name = "tag:Name",
                        Values = new List<string> { name }
                    },
                    new Amazon.EC2.Model.Filter
                    {
                        Name = "tag:ResourceGroup",
                        Values = new List<string> { stack }
                    },
                    new Amazon.EC2.Model.Filter
                    {
                        Name = "tag:aws:cloudformation:stack-name",
                        Values = new List<string> { stack }
                    },
                }
            }, cancellationToken);

            var vm = response.Reservations?.SelectMany(x => x.Instances)?.Where(x => x.Tags.Any(t => t.Key == "Name" && t.Value == name) && x.Tags.Any(t => t.Key == "aws:cloudformation:stack-name" && t.Value == stack)).FirstOrDefault();
            return vm != null ? new AwsVirtualMachineFacade(vm, connection, logger) : null;
        }

        public async Task<RunCommandResultInner> RunPowerShellScriptAsync(IList<string> scriptLines, IList<RunCommandInputParameter>? scriptParameters, CancellationToken cancellationToken = default)
        {
            var client = _connection.CreateSimpleSystemsManagementClient();
            _logger?.Debug($"Waiting for SSM agent ready for {_vm.InstanceId}");
            // Sending before the agent is Online would target an instance SSM cannot yet reach, so
            // readiness is checked first.
            await WaitWhileVMIsReady(client, cancellationToken);
            _logger?.Debug($"SSM agent is ready for {_vm.InstanceId}");
            var striptText = new StringBuilder();

            // The lines are wrapped in "& { ... }" and the parameters follow the closing brace, so
            // they bind to any param() block in the script. Example: Name "Path", Value "it's"
            // becomes -Path 'it''s', because PowerShell single-quoted strings escape a quote by
            // doubling it.
            striptText.AppendLine("& {");

            scriptLines.ForEach(x => { striptText.AppendLine(x); });

            striptText.AppendLine();
            striptText.Append("} ");
            if (scriptParameters != null)
            {
                striptText.Append(string.Join(" ", scriptParameters.Select(x => $"-{x.Name} '{x.Value.Replace("'", "''")}'")));
            }

            striptText.AppendLine();

            // The whole wrapped script is sent as a single element of the commands parameter.
            var response = await client.SendCommandAsync(new Amazon.SimpleSystemsManagement.Model.SendCommandRequest
            {
                DocumentName = "AWS-RunPowerShellScript",
                InstanceIds = new List<string> { _vm.InstanceId },
                Parameters = new Dictionary<string, List<string>>
                {
                    { "commands", new List<string> { striptText.ToString() } }
                }
            }, cancellationToken);

            _logger?.Debug($"SSM command started for {_vm.InstanceId}. Waiting for results");

            // The delegate returns (done, result): polling continues on false, and the result is
            // returned once it is true, using 30-minute and 2-second spans.
            return await AsyncHelper.WaitForOperationAsync(async() =>
            {
                var commandInvocation = await GetCommandInvocationInfoAsync(client, response.Command.CommandId, _vm.InstanceId, cancellationToken);
                if (commandInvocation != null)
                {
                    // Any other status keeps the poll going, including pending and in-progress
                    // ones.
                    if (Amazon.SimpleSystemsManagement.CommandInvocationStatus.Success == commandInvocation.Status.Value || _failedCommands.Contains(commandInvocation.Status.Value))
                    {
                        // Stdout and stderr become two InstanceViewStatus entries with codes
                        // "/StdOut/" and "/StdErr/", giving callers the RunCommandResultInner
                        // shape.
                        return (true, new RunCommandResultInner(new List<InstanceViewStatus>
                        {
                            new InstanceViewStatus("/StdOut/", message: commandInvocation.StandardOutputContent),
                            new InstanceViewStatus("/StdErr/", message: commandInvocation.StandardErrorContent)
                        }));
                    }
                }
                // A null invocation (not found or invalid instance) is treated as not finished
                // yet.
                return (false, null);
            }, TimeSpan.FromMinutes(30), TimeSpan.FromSeconds(2), cancellationToken);
        }

        /// <summary>
        /// The poll returns true once SSM lists this instance as Online. If the refreshed state is
        /// Running or Starting it keeps waiting. Exceptions from the SSM or EC2 calls are logged
        /// and the wait continues.
        /// </summary>
        private async Task WaitWhileVMIsReady(Amazon.SimpleSystemsManagement.AmazonSimpleSystemsManagementClient client, CancellationToken cancellationToken)
        {
            await AsyncHelper.WaitForOperationAsync(async() =>
            {
                try
                {
                    // The paginator walks every page of DescribeInstanceInformation before the
                    // list is checked.
                    var instances = await client.Paginators.DescribeInstanceInformation(new Amazon.SimpleSystemsManagement.Model.DescribeInstanceInformationRequest
                    {
                        Filters = new List<Amazon.SimpleSystemsManagement.Model.InstanceInformationStringFilter>
                        {
                            new Amazon.SimpleSystemsManagement.Model.InstanceInformationStringFilter
                            {
                                Key = "InstanceIds",
                                Values = new List<string> { _vm.InstanceId }
                            }
                        }
                    }).InstanceInformationList.ToListAsync(cancellationToken);
                    if (instances.Any(x => x.InstanceId == _vm.InstanceId && x.PingStatus == Amazon.SimpleSystemsManagement.PingStatus.Online))
                    {
                        return true;
                    }
                    await RefreshAsync(cancellationToken);
                    if (PowerState == Microsoft.Azure.Management.Compute.Fluent.PowerState.Running || PowerState == Microsoft.Azure.Management.Compute.Fluent.PowerState.Starting)
                    {
                        return false;
                    }
                }
                catch(Exception ex)
                {
                    _logger?.Warn("Error getting SSM agent status", ex);
                    return false;
                }
                // This throw sits outside the try, so it is not swallowed. It is reached when the
                // agent is not Online and the instance is neither Running nor Starting, for
                // example when it is stopped.
                throw new Exception(Errors.AwsEc2RunCommand_VMNotRunning);
            }, TimeSpan.FromMinutes(15), TimeSpan.FromSeconds(2), cancellationToken);
        }

        /// <summary>
        /// The two exceptions caught here become null so the caller keeps polling; any other
        /// exception propagates.
        /// </summary>
        private async Task<Amazon.SimpleSystemsManagement.Model.GetCommandInvocationResponse?> GetCommandInvocationInfoAsync(Amazon.SimpleSystemsManagement.AmazonSimpleSystemsManagementClient client, string commandId, string instanceId, CancellationToken cancellationToken)
        {
            try
            {
                return await client.GetCommandInvocationAsync(new Amazon.SimpleSystemsManagement.Model.GetCommandInvocationRequest
                {
                    CommandId = commandId,
                    InstanceId = instanceId
                }, cancellationToken);
            }
            catch (Amazon.SimpleSystemsManagement.Model.InvocationDoesNotExistException ex)
            {
                _logger?.Warn("Error getting SSM command invocation", ex);
                return null;
            }
            catch (Amazon.SimpleSystemsManagement.Model.InvalidInstanceIdException ex)
            {
                _logger?.Warn("Error getting SSM command invocation", ex);
                return null;
            }
        }
    }
}
