/*
 * Job type labelled Single Controller Backup Job; it sets only its object type on top of job.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

[DisplayName("Single Controller Backup Job")]
public class singleDomainControllerBackupJob : job
{
    public singleDomainControllerBackupJob()
    {
        objectType = "cyverex.graph.singleDomainControllerBackupJob";
    }
}
