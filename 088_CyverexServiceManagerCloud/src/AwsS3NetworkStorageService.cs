/*
 * Wraps a network storage service so that acquiring storage or fetching its credentials swaps the
 * stored access key and secret for temporary credentials of an IAM role limited to the storage's
 * S3 bucket. It reads the storage entity and its subscription through the request service. It then
 * makes sure a role exists for that storage, creating it with a trust policy for the key's own
 * user and an inline bucket policy. Finally it assumes the role through STS, retrying while a new
 * role becomes usable. Storages marked for long-living credentials, or with an empty key or
 * secret, keep the original pair, and all other storage operations go straight to the inner
 * service.
 */
using Amazon;
using Amazon.IdentityManagement.Model;
using Amazon.S3;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using Cyverex.ServiceManager.Storage.Management.Contracts;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3.Util;
using System.Web;
using Cyverex.ServiceManager.Cloud.AWS;
using Amazon.SecurityToken.Model;
using Amazon.SecurityToken;

namespace Cyverex.ServiceManager.Cloud
{
    internal class AwsS3NetworkStorageService : IAwsS3NetworkStorageService, IStorageService
    {
        private readonly INetworkStorageService _networkStorageService;
        private readonly IRequestService _requestService;
        private readonly ILog _log;
        private readonly IAwsResourcesClientFactory _awsResourceClientFactory;

        public AwsS3NetworkStorageService(
            ILog log,
            IAwsResourcesClientFactory awsResourceClientFactory,
            IRequestService requestService,
            INetworkStorageService networkStorageService)
        {
            _log = log;
            _awsResourceClientFactory = awsResourceClientFactory;
            _requestService = requestService;
            _networkStorageService = networkStorageService;
        }

        #region IStorageService implementation

        /// <summary>
        /// The inner service resolves the location; only its account and key are replaced
        /// afterwards, so every other field is returned as the inner service set it.
        /// </summary>
        public async Task<storageLocation> AcquireAsync(string storageId, string inititatorId, string inititatorType, bool readOnly)
        {
            storageLocation result = await _networkStorageService.AcquireAsync(storageId, inititatorId, inititatorType, readOnly);

            (result.account, result.key) = await GetTemporaryCredentialsAsync(storageId, result.account, result.key);

            return result;
        }

        /// <summary>
        /// Same exchange as AcquireAsync, applied to a credentials-only result.
        /// </summary>
        public async Task<storageCredentials> GetCredentialsAsync(string storageId, string inititatorId, string inititatorType, bool readOnly)
        {
            storageCredentials result = await _networkStorageService.GetCredentialsAsync(storageId, inititatorId, inititatorType, readOnly);

            (result.account, result.key) = await GetTemporaryCredentialsAsync(storageId, result.account, result.key);

            return result;
        }

        /// <summary>
        /// Returns an (access key id, secret) pair. For temporary credentials the secret holds the
        /// secret access key and the session token joined by a newline, so consumers must split it
        /// on '\n' to get both.
        /// </summary>
        private async Task<(string, string)> GetTemporaryCredentialsAsync(string storageId, string accessKey, string secret)
        {
            // With nothing to exchange, the pair is returned untouched before any graph or AWS
            // call is made.
            if(string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secret))
                return (accessKey, secret);

            // Only these four properties are fetched: path gives the bucket, subscriptionId
            // locates the subscription, and tempAccessDurationMaximum sets the session length.
            awsS3Storage storageEntity = await _requestService.GetAsync<awsS3Storage>(
                GraphPath.Build(GraphPath.Storages, storageId, "cyverex.graph.awsS3Storage"),
                new[] { "path", "subscriptionId", "tempAccessDurationMaximum", "useLongLivingCredentials" });

            if (storageEntity.useLongLivingCredentials)
                return (accessKey, secret);

            // The subscription is expanded with its credentials so the factory can build the
            // connection that looks up and creates IAM roles.
            awsSubscription subscription = await _requestService.GetAsync<awsSubscription>(
                GraphPath.Build(GraphPath.ManagedSubscriptions, storageEntity.subscriptionId, "cyverex.graph.awsSubscription"),
                options: new[] { new ExpandOption("credentials") });

            // Only the parsed Bucket is used, to build the resource in the role's access policy.
            AmazonS3Uri s3uri = new(storageEntity.path);
            AwsConnection connection = await _awsResourceClientFactory.CreateSubscriptionClientAsync(subscription);

            // This connection uses the storage's own key and secret; its user is the principal the
            // role trusts, and it is also the caller of AssumeRole.
            var roleUserConnection = await _awsResourceClientFactory.CreateClientAsync(accessKey, secret);
            // The name depends only on the storage id, so repeated calls for one storage find and
            // reuse the same role.
            string roleName = $"DaltatorGuardianRoleForStorage-{storageId}";

            string roleArn = await GetIAMRoleAsync(roleName, s3uri.Bucket, connection, roleUserConnection);

            var stsClient = roleUserConnection.CreateSTSClient();
            // A null tempAccessDurationMaximum gives 10 hours, that is 36000 seconds; a role
            // created here allows at most 43200 seconds per session.
            var roleSession = await GetSessionToken(stsClient, roleArn, (int)(storageEntity.tempAccessDurationMaximum ?? TimeSpan.FromHours(10).TotalSeconds));
            // Example: key id "ASIA1" with secret "s" and token "t" returns ("ASIA1", "s\nt").
            return (roleSession.Credentials.AccessKeyId, $"{roleSession.Credentials.SecretAccessKey}\n{roleSession.Credentials.SessionToken}");
        }

        /// <summary>
        /// Retries AssumeRole after any exception, waiting 2 seconds between attempts, until 120
        /// seconds have passed since the first attempt, then rethrows the latest error. Each
        /// attempt uses a new random session name.
        /// </summary>
        private async Task<AssumeRoleResponse> GetSessionToken(AmazonSecurityTokenServiceClient stsClient, string roleArn, int durationInSeconds, CancellationToken cancellationToken = default)
        {
            // This source only measures elapsed time and is not passed to the AWS call, so an
            // attempt already in flight is not cut short; the caller's token cancels both the call
            // and the wait.
            using var timeoutToken = new CancellationTokenSource(TimeSpan.FromSeconds(120));

            while (true)
            {
                try
                {
                    return await stsClient.AssumeRoleAsync(
                            new AssumeRoleRequest()
                            {
                                DurationSeconds = durationInSeconds,
                                RoleArn = roleArn,
                                RoleSessionName = $"session-{Guid.NewGuid()}"
                            }, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Once the 120 seconds are up, the exception just caught propagates with its
                    // original stack.
                    if (timeoutToken.IsCancellationRequested)
                        throw;

                    _log.Info("Failed assuming role to access AWS S3 bucket. It's ok for the newly created roles. Will wait", ex);

                    // If the caller's token is cancelled, this delay throws from inside the catch
                    // block and ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                }
            }
        }

        /// <summary>
        /// Uses the subscription's IAM client to look the role up and return its ARN. Only
        /// NoSuchEntityException, or a response with a null role, leads on to creating the role and
        /// attaching its bucket policy; other lookup errors propagate.
        /// </summary>
        private async Task<string> GetIAMRoleAsync(
            string roleName,
            string bucket,
            AwsConnection connection,
            AwsConnection roleUserConnection)
        {
            var iamClient = connection.CreateIAMClient();

            try
            {
                var getRoleResult = await iamClient.GetRoleAsync(new GetRoleRequest()
                {
                    RoleName = roleName
                });

                if (getRoleResult.Role != null)
                    return getRoleResult.Role.Arn;
            }
            catch (NoSuchEntityException ex)
            {
                _log.Info($"AWS Role {roleName} not found.", ex);
            }

            _log.Info($"Creating AWS Role {roleName}");

            // The ARN of the user behind the storage key becomes the only principal allowed to
            // assume the new role.
            string roleUserArn = await roleUserConnection.GetUserArnAsync();

            // MaxSessionDuration is 12 hours, that is 43200 seconds, which caps the duration that
            // GetSessionToken may request.
            CreateRoleResponse response = await iamClient.CreateRoleAsync(new CreateRoleRequest()
            {
                RoleName = roleName,
                MaxSessionDuration = (int)TimeSpan.FromHours(12).TotalSeconds,
                AssumeRolePolicyDocument = "{\"Version\": \"2012-10-17\"," +
                    "\"Statement\": [{\"Effect\": \"Allow\"," +
                        $"\"Principal\": {{\"AWS\": \"{roleUserArn}\"}}," +
                        "\"Action\": \"sts:AssumeRole\"" +
                    "}]}",
                Tags = new List<Amazon.IdentityManagement.Model.Tag>()
                {
                    new Amazon.IdentityManagement.Model.Tag()
                    {
                        Key = "DaltatorProduct",
                        Value = "Guardian"
                    }
                }
            });

            // The partition is taken from the new role's ARN so the bucket ARN matches it:
            // "arn:aws:iam::111122223333:role/r" yields "aws", giving "arn:aws:s3:::bucket".
            string awsPrefix = response.Role.Arn.Split(':')[1];
            string s3Arn = $"arn:{awsPrefix}:s3:::{bucket}";

            // The inline policy allows every S3 action on the bucket itself and on every object
            // under it, and grants no other resource.
            await iamClient.PutRolePolicyAsync(new PutRolePolicyRequest()
            {
                PolicyDocument = "{" +
                    "\"Version\": \"2012-10-17\"," +
                    "\"Statement\": [{" +
                        "\"Effect\": \"Allow\"," +
                        $"\"Resource\": [\"{s3Arn}\", \"{s3Arn}/*\"]," +
                        "\"Action\": \"s3:*\"" +
                    "}]}",
                PolicyName = "storage-access",
                RoleName = response.Role.RoleName
            });

            return response.Role.Arn;
        }

        /// <summary>
        /// This and every member below delegate unchanged to the inner network storage service;
        /// only AcquireAsync and GetCredentialsAsync alter results.
        /// </summary>
        public Task CreateBackupAsync(backupSet backup)
        {
            return _networkStorageService.CreateBackupAsync(backup);
        }

        public Task DeleteAsync(string storageId, bool removeRefs, bool deleteBackups)
        {
            return _networkStorageService.DeleteAsync(storageId, removeRefs, deleteBackups);
        }

        public Task DeleteBackupAsync(backupSet backup)
        {
            return _networkStorageService.DeleteBackupAsync(backup);
        }

        public Task PostCreateAsync(CreateRequest request)
        {
            return _networkStorageService.PostCreateAsync(request);
        }

        public Task PostModifyAsync(UpdateEntityRequest update)
        {
            return _networkStorageService.PostModifyAsync(update);
        }

        public Task PostReadAsync(GetObjectRequest request)
        {
            return _networkStorageService.PostReadAsync(request);
        }

        public Task PreCreateAsync(CreateRequest request)
        {
            return _networkStorageService.PreCreateAsync(request);
        }

        public Task PreModifyAsync(UpdateEntityRequest update)
        {
            return _networkStorageService.PreModifyAsync(update);
        }

        public Task PreReadAsync(ReadRequest request)
        {
            return _networkStorageService.PreReadAsync(request);
        }

        public Task ReleaseAsync(string locationId)
        {
            return _networkStorageService.ReleaseAsync(locationId);
        }

        public Task ValidateAsync(GraphObject enity)
        {
            return _networkStorageService.ValidateAsync(enity);
        }


        #endregion
    }
}
