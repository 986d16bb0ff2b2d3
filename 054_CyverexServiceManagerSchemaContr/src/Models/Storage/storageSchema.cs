using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Storage
{
    /// <summary>
    /// Represents a command to be executed as part of a storage database job.
    /// </summary>
    public class storageInitializationCommand : persistentEntity
    {
        /// <summary>
        /// Gets or sets the name of the target component affected by this storage command.
        /// </summary>
        /// <value>
        /// The name of the target component affected by this storage command.
        /// </value>
        [DefaultSet]
        [AnrSet]
        public string targetName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the text of the command dictating the storage operation to take place.
        /// </summary>
        /// <value>
        /// The text of the command dictating the storage operation to take place.
        /// </value>
        [Cyverex.ServiceManager.Schema.Contracts.Attributes.Required]
        [DefaultSet]
        [AnrSet]
        public string commandText
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the exact moment the storage command execution begins.
        /// </summary>
        /// <value>
        /// The the exact moment the storage command execution begins.
        /// </value>
        [System]
        [DefaultSet]
        public DateTime? startedDateTime
        {
            get
            {
                return GetMember<DateTime?>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the exact moment the storage command execution finalizes.
        /// </summary>
        /// <value>
        /// The the exact moment the storage command execution finalizes.
        /// </value>
        [System]
        [DefaultSet]
        public DateTime? stoppedDateTime
        {
            get
            {
                return GetMember<DateTime?>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the time interval elapsed between the storage command execution initiation and finalization.
        /// </summary>
        /// <value>
        /// The the time interval elapsed between the storage command execution initiation and finalization.
        /// </value>
        [System]
        [DefaultSet]
        [Computed]
        public TimeSpan duration
        {
            get
            {
                return GetMember<TimeSpan>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the unique identifier of the job in which the storage command is being executed.
        /// </summary>
        /// <value>
        /// The unique identifier of the job in which the storage command is being executed.
        /// </value>
        [System]
        [DefaultSet]
        public string module
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the result of the storage command execution.
        /// </summary>
        /// <value>
        /// The the result of the storage command execution.
        /// </value>
        public executionResult result
        {
            get
            {
                return GetMember<executionResult>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the database schema version after the storage command execution.
        /// </summary>
        /// <value>
        /// The database schema version after the storage command execution.
        /// </value>
        public int databaseVersion
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the current number of storage command execution attempts,
        /// including the current one.
        /// </summary>
        /// <value>
        /// The current number of storage command execution attempts,
        /// including the current one.
        /// </value>
        public int executionAttempts
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the number of database rows affected by the storage command execution.
        /// </summary>
        /// <value>
        /// The number of database rows affected by the storage command execution.
        /// </value>
        public int affectedRowCount
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the errors that occured during storage command execution.
        /// </summary>
        /// <value>
        /// The errors that occured during storage command execution.
        /// </value>
        public executionError[] errors
        {
            get
            {
                return GetMember<executionError[]>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets the unique identifier of the parent job.
        /// </summary>
        /// <value>
        /// The unique identifier of the parent job.
        /// </value>
        public string jobId
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the parent <see cref="storageInitializationJob"/> instance.
        /// </summary>
        /// <value>
        /// The parent <see cref="storageInitializationJob"/> instance.
        /// </value>
        public storageInitializationJob job
        {
            get
            {
                return GetMember<storageInitializationJob>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents a storage database job.
    /// </summary>
    public class storageInitializationJob : persistentEntity
    {
        /// <summary>
        /// Gets or sets the name of the storage database job.
        /// </summary>
        /// <value>
        /// The name of the storage database job.
        /// </value>
        [Cyverex.ServiceManager.Schema.Contracts.Attributes.Required]
        [DefaultSet]
        [AnrSet]
        public string name
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the exact moment the storage database job execution begins.
        /// </summary>
        /// <value>
        /// The the exact moment the storage database job execution begins.
        /// </value>
        [System]
        [DefaultSet]
        public DateTime? startedDateTime
        {
            get
            {
                return GetMember<DateTime?>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the exact moment the storage database job execution finalizes.
        /// </summary>
        /// <value>
        /// The the exact moment the storage database job execution finalizes.
        /// </value>
        [System]
        [DefaultSet]
        public DateTime? stoppedDateTime
        {
            get
            {
                return GetMember<DateTime?>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the time interval elapsed between the storage database job execution initiation and finalization.
        /// </summary>
        /// <value>
        /// The the time interval elapsed between the storage database job execution initiation and finalization.
        /// </value>
        [System]
        [DefaultSet]
        [Computed]
        public TimeSpan duration
        {
            get
            {
                return GetMember<TimeSpan>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the result of the storage database job execution.
        /// </summary>
        /// <value>
        /// The the result of the storage database job execution.
        /// </value>
        public executionResult result
        {
            get
            {
                return GetMember<executionResult>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets the database schema version after the storage database job execution.
        /// </summary>
        /// <value>
        /// The database schema version after the storage database job execution.
        /// </value>
        public int databaseVersion
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the number of commands contained inside the job.
        /// </summary>
        /// <value>
        /// The number of commands contained inside the job.
        /// </value>
        public int commandCount
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets the unique identifier of the storage database job.
        /// </summary>
        /// <value>
        /// The unique identifier of the storage database job.
        /// </value>
        public string componentId
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the ordered list of commands to be executed during the storage database job execution.
        /// </summary>
        /// <value>
        /// The ordered list of commands to be executed during the storage database job execution.
        /// </value>
        public storageInitializationCommand[] commands
        {
            get
            {
                return GetMember<storageInitializationCommand[]>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents a database error which is considered to be a transient condition,
    /// to be handled by automatically waiting and retrying.
    /// </summary>
    public class storageRetriableError : GraphObject
    {
        /// <summary>
        /// Gets or sets the the database error code the current instance refers to.
        /// </summary>
        /// <value>
        /// The database error code the current instance refers to.
        /// </value>
        public int errorCode
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the maximum times the same database operation shall be retried on given error condition..
        /// </summary>
        /// <value>
        /// The maximum times the same database operation shall be retried on given error condition.
        /// </value>
        public int maxRetries
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the time interval in milliseconds the database stack for the given error condition shall halt before retrying the same database operation.
        /// </summary>
        /// <value>
        /// The time interval in milliseconds the database stack for the given error condition shall halt before retrying the same database operation.
        /// </value>
        public int retryDelay
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents the information regarding an Azure SQL service tier.
    /// </summary>
    public class azureDatabaseTier : GraphObject
    {
        /// <summary>
        /// Gets or sets the unique identifier of the service.
        /// </summary>
        /// <value>
        /// The unique identifier of the service.
        /// </value>
        public string service
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the type of the service pricing (disk, CPU, memory, bandwidth).
        /// </summary>
        /// <value>
        /// The type of the service pricing.
        /// </value>
        public string pricing
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the display name of the service.
        /// </summary>
        /// <value>
        /// The display name of the service.
        /// </value>
        public string displayName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the pool name of the service.
        /// </summary>
        /// <value>
        /// The pool name of the service.
        /// </value>
        public string poolName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the service is currently supported.
        /// </summary>
        /// <value>
        /// The <c>true</c> if the service is currently supported; otherwise, <c>false</c>.
        /// </value>
        public bool isSupported
        {
            get
            {
                return GetMember<bool>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the Database Transaction Unit (DTU) quota.
        /// </summary>
        /// <value>
        /// The Database Transaction Unit (DTU) quota.
        /// </value>
        public int? dtu
        {
            get
            {
                return GetMember<int?>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents the information regarding a table inside the service database.
    /// </summary>
    public class databaseTableInfo : entity
    {
        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>
        /// The name of the table.
        /// </value>
        public string name
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the description of the table.
        /// </summary>
        /// <value>
        /// The description of the table.
        /// </value>
        public string description
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the number of the records the table contains.
        /// </summary>
        /// <value>
        /// The number of the records the table contains.
        /// </value>
        public int recordCount
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the total disk space allocated by the table, also including the disk space allocated by its indexes.
        /// </summary>
        /// <value>
        /// The total disk space allocated by the table, also including the disk space allocated by its indexes.
        /// </value>
        public string totalSpace
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the disk space used by the table, also including the disk space used by its indexes.
        /// </summary>
        /// <value>
        /// The disk space used by the table, also including the disk space used by its indexes.
        /// </value>
        public string usedSpace
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the disk space reserved but not used by the table and its indexes.
        /// </summary>
        /// <value>
        /// The disk space reserved but not used by the table and its indexes.
        /// </value>
        public string unusedSpace
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents the information regarding an index belonging to a database table.
    /// </summary>
    public class databaseIndexInfo : entity
    {
        /// <summary>
        /// Gets or sets the name of the index.
        /// </summary>
        /// <value>
        /// The name of the index.
        /// </value>
        public string name
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the name of the table the index belongs to.
        /// </summary>
        /// <value>
        /// The name of the table the index belongs to.
        /// </value>
        public string table
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the type of the index.
        /// </summary>
        /// <value>
        /// The type of the index.
        /// </value>
        public string type
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the physical segmentation degree of the index.
        /// </summary>
        /// <value>
        /// The physical segmentation degree of the index.
        /// </value>
        public double fragmentation
        {
            get
            {
                return GetMember<double>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the number of the records contained in the index.
        /// </summary>
        /// <value>
        /// The number of the records contained in the index.
        /// </value>
        public int recordCount
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the disk space used by the index.
        /// </summary>
        /// <value>
        /// The disk space used by the index.
        /// </value>
        public string usedSpace
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents the information regarding an user session inside the service database.
    /// </summary>
    public class databaseSessionInfo : entity
    {
        /// <summary>
        /// Gets or sets the unique identifier of the session.
        /// </summary>
        /// <value>
        /// The unique identifier of the session.
        /// </value>
        public short sessionId
        {
            get
            {
                return GetMember<short>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the thread or process unique identifier.
        /// </summary>
        /// <value>
        /// The thread or process unique identifier.
        /// </value>
        public short kpid
        {
            get
            {
                return GetMember<short>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the session unique identifier of the thread or process blocking the current one.
        /// </summary>
        /// <value>
        /// The session unique identifier of the thread or process blocking the current one.
        /// </value>
        public short blocked
        {
            get
            {
                return GetMember<short>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the name of the last wait type.
        /// </summary>
        /// <value>
        /// The name of the last wait type.
        /// </value>
        public string lastWaitType
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the name of the database related to the session.
        /// </summary>
        /// <value>
        /// The name of the database related to the session.
        /// </value>
        public string databaseName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the Microsoft Windows process identifier of the client application.
        /// </summary>
        /// <value>
        /// The Microsoft Windows process identifier of the client application.
        /// </value>
        public short uid
        {
            get
            {
                return GetMember<short>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the CPU time in milliseconds after compilation.
        /// </summary>
        /// <value>
        /// The CPU time in milliseconds after compilation.
        /// </value>
        public int cpu
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the number of disk reads and writes performed.
        /// </summary>
        /// <value>
        /// The number of disk reads and writes performed.
        /// </value>
        public int physicalIo
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the number of pages in cache allocated to this session.
        /// </summary>
        /// <value>
        /// The number of pages in cache allocated to this session.
        /// </value>
        public int memUsage
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the exact moment the session was opened.
        /// </summary>
        /// <value>
        /// The the exact moment the session was opened.
        /// </value>
        public DateTime loginTime
        {
            get
            {
                return GetMember<DateTime>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the the exact moment the process was initiated.
        /// </summary>
        /// <value>
        /// The the exact moment the process was initiated.
        /// </value>
        [Computed]
        public DateTime lastBatch
        {
            get
            {
                return GetMember<DateTime>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets the execution context identification number of the process.
        /// </summary>
        /// <value>
        /// The execution context identification number of the process.
        /// </value>
        public short ecid
        {
            get
            {
                return GetMember<short>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the number of open transactions in the session.
        /// </summary>
        /// <value>
        /// The number of open transactions in the session.
        /// </value>
        public short openTransactions
        {
            get
            {
                return GetMember<short>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets the current state of the process.
        /// </summary>
        /// <value>
        /// The current state of the process.
        /// </value>
        public string status
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the workstation name.
        /// </summary>
        /// <value>
        /// The workstation name.
        /// </value>
        public string host
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the program name.
        /// </summary>
        /// <value>
        /// The program name.
        /// </value>
        public string programName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the ID of the process on the client.
        /// </summary>
        /// <value>
        /// The ID of the process on the client.
        /// </value>
        public string process
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the Microsoft Windows domain for the client, if using a trusted connection.
        /// </summary>
        /// <value>
        /// The Microsoft Windows domain for the client, if using a trusted connection.
        /// </value>
        public string ntDomain
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the Microsoft Windows user name, if using a trusted connection.
        /// </summary>
        /// <value>
        /// The Microsoft Windows user name, if using a trusted connection.
        /// </value>
        public string ntUserName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the address of the network card the connection is using.
        /// </summary>
        /// <value>
        /// The address of the network card the connection is using.
        /// </value>
        public string netAddress
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the name of the network library the client is using.
        /// </summary>
        /// <value>
        /// The name of the network library the client is using.
        /// </value>
        public string netLibrary
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the SQL Server login name under which the session is executing.
        /// </summary>
        /// <value>
        /// The SQL Server login name under which the session is executing.
        /// </value>
        public string loginName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the type of command the session is executing.
        /// </summary>
        /// <value>
        /// The type of command the session is executing.
        /// </value>
        public string command
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the text of the command the session is executing.
        /// </summary>
        /// <value>
        /// The text of the command the session is executing.
        /// </value>
        public string commandText
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the ID of the request containing the statement the session is executing.
        /// </summary>
        /// <value>
        /// The ID of the request containing the statement the session is executing.
        /// </value>
        public int requestId
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents the root collection of entities referenced through external links.
    /// </summary>
    public class externalLinksRoot : singletonEntity
    {
        /// <summary>
        /// Gets or sets the entities referenced through external links.
        /// </summary>
        /// <value>
        /// The entities referenced through external links.
        /// </value>
        public entity[] entities { get; set; }
    }


    /// <summary>
    /// Represents the information on the service database and its related components.
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.Configuration.componentSettings"/>
    [DefaultCategory("ServiceSettingType", "System")]
    public class storageSettings : componentSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="storageSettings"/> class.
        /// </summary>
        public storageSettings()
        {
            // The type name is a fixed string, so renaming this class does not change the object
            // type it reports.
            this.SetObjectType("cyverex.graph.storageSettings");
        }


        /// <summary>
        /// Gets or sets the Microsoft SQL server instance name.
        /// </summary>
        /// <value>
        /// The Microsoft SQL server instance name.
        /// </value>
        [Computed]
        public string serverInstance
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the Microsoft SQL named pipe name.
        /// </summary>
        /// <value>
        /// The Microsoft SQL named pipe name.
        /// </value>
        [Computed]
        public string instancePipeName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the version of the Microsoft SQL server.
        /// </summary>
        /// <value>
        /// The version of the Microsoft SQL server.
        /// </value>
        [Computed]
        public string serverVersion
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the name of the database.
        /// </summary>
        /// <value>
        /// The name of the database.
        /// </value>
        [Computed]
        public string database
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the physical path of the database files.
        /// </summary>
        /// <value>
        /// The physical path of the database files.
        /// </value>
        [Computed]
        public string databasePath
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the database version.
        /// </summary>
        /// <value>
        /// The database version.
        /// </value>
        [Computed]
        public int databaseVersion
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the current database size.
        /// </summary>
        /// <value>
        /// The current database size.
        /// </value>
        [Computed]
        public string databaseSize
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the used database space size.
        /// </summary>
        /// <value>
        /// The used database space size.
        /// </value>
        [Computed]
        public string databaseUsedSize
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the current log size.
        /// </summary>
        /// <value>
        /// The current log size.
        /// </value>
        [Computed]
        public string logSize
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the used log space size.
        /// </summary>
        /// <value>
        /// The used log space size.
        /// </value>
        [Computed]
        public string logUsedSize
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the maximum allowed database size.
        /// </summary>
        /// <value>
        /// The maximum allowed database size.
        /// </value>
        [Computed]
        public string databaseMaxSize
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the used space percentage.
        /// </summary>
        /// <value>
        /// The used space percentage.
        /// </value>
        [Computed]
        public int usedSpacePercentage
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets used space alert% threshold in order to inform the user the database capacity is exhausting.
        /// </summary>
        /// <value>
        /// The used space alert% threshold in order to inform the user the database capacity is exhausting.
        /// </value>
        public int usedSpaceAlertThreshold
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the used space % threshold in order to start purging oldest jobs and logs.
        /// </summary>
        /// <value>
        /// The used space % threshold in order to start purging oldest jobs and logs.
        /// </value>
        public int dataCollectionUsedSpaceThreshold
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the name of the login which is connected to the current instance.
        /// </summary>
        /// <value>
        /// The name of the login which is connected to the current instance.
        /// </value>
        [Computed]
        public string currentLoginName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the name of the database user which is connected to the current instance.
        /// </summary>
        /// <value>
        /// The name of the database user which is connected to the current instance.
        /// </value>
        [Computed]
        public string currentUserName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the timeout to wait for the connection to open in seconds. A value of 0 indicates no limit, and can cause a thread to wait indefinitely while a connection.
        /// </summary>
        /// <value>
        /// The timeout to wait for the connection to open in seconds. A value of 0 indicates no limit, and can cause a thread to wait indefinitely while a connection.
        /// </value>
        [Range(0, 1024)]
        public int connectionTimeout
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the timeout to wait for a database command to finish executing in seconds. A value of 0 indicates no limit, and can cause a thread to wait indefinitely while a command runs.
        /// </summary>
        /// <value>
        /// The timeout to wait for a database command to finish executing in seconds. A value of 0 indicates no limit, and can cause a thread to wait indefinitely while a command runs.
        /// </value>
        public int commandTimeout
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the timeout to wait to obtain a database maintenance lock in seconds.
        /// </summary>
        /// <value>
        /// The timeout to wait to obtain a database maintenance lock in seconds.
        /// </value>
        public int maintenanceLockTimeout
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the timeout to wait for a database maintenance command to finish executing in seconds.
        /// </summary>
        /// <value>
        /// The timeout to wait for a database maintenance command to finish executing in seconds.
        /// </value>
        public int maintenanceCommandTimeout
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets the physical path of the file storage.
        /// </summary>
        /// <value>
        /// The physical path of the file storage.
        /// </value>
        public string fileStoragePath
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the list of database errors which are considered as transient conditions and hence eligible to be handled with retry policies.
        /// </summary>
        /// <value>
        /// The list of database errors which are considered as transient conditions and hence eligible to be handled with retry policies.
        /// </value>
        public storageRetriableError[] retriableErrors
        {
            get
            {
                return GetMember<storageRetriableError[]>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the list of tables found in the database and their characteristics.
        /// </summary>
        /// <value>
        /// The list of tables found in the database and their characteristics.
        /// </value>
        public databaseTableInfo[] tables
        {
            get
            {
                return GetMember<databaseTableInfo[]>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the list of indexes found in the database and their characteristics.
        /// </summary>
        /// <value>
        /// The list of indexes found in the database and their characteristics.
        /// </value>
        public databaseIndexInfo[] indexes
        {
            get
            {
                return GetMember<databaseIndexInfo[]>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the list of user sessions that are connected to the database.
        /// </summary>
        /// <value>
        /// The list of user sessions that are connected to the database.
        /// </value>
        public databaseSessionInfo[] sessions
        {
            get
            {
                return GetMember<databaseSessionInfo[]>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the Azure SQL server service tier of predefined performance levels.
        /// </summary>
        /// <value>
        /// The Azure SQL server service tier of predefined performance levels.
        /// </value>
        [Computed]
        public string azureServiceTier
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }


        /// <summary>
        /// Gets or sets the list of initialization jobs that are being executed to prepare the service database schema for the current software component.
        /// </summary>
        /// <value>
        /// The list of initialization jobs.
        /// </value>
        public storageInitializationJob[] initJobs
        {
            get
            {
                return GetMember<storageInitializationJob[]>();
            }

            set
            {
                SetMember(value);
            }
        }
    }
}
