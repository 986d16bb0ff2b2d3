namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions
{
    using System.Collections.Generic;
    using System.Linq;

    using Cyverex.ServiceManager.Common.Contracts.Exceptions;
    using Cyverex.ServiceManager.Resources;

    /// <summary>
    /// Exception thrown when we are unable to parse a distinguished name.
    /// </summary>
    public class NameParseException : ServerErrorException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="NameParseException"/>.
        /// </summary>
        /// <param name="name">Distinguished Name.</param>
        public NameParseException(string name) : base(string.Format(Errors.AD_UnableParseName, name))
        {
        }
    }

    /// <summary>
    /// Exception thrown when a optional parent container for an object is not found.
    /// </summary>
    public class NoParentException : NotFoundException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="NoParentException"/>.
        /// </summary>
        public NoParentException() : base(Errors.AD_NoParentObject)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a unable to find the global catalog.
    /// </summary>
    public class NoGlobalCatalogException : UnavailableException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="NoGlobalCatalogException"/>.
        /// </summary>
        public NoGlobalCatalogException() : base(Errors.AD_GlobalCatalogNotAvailable)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a object id was not found.
    /// </summary>
    public class ObjectIdNoFoundException : NotFoundException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="ObjectIdNoFoundException"/>.
        /// </summary>
        /// <param name="objectId">Object id.</param>
        public ObjectIdNoFoundException(System.Guid objectId) : base(Errors.AD_ObjectNotFoundById, objectId.ToString())
        {
        }
    }

    /// <summary>
    /// Exception thrown when a object is not a partition.
    /// </summary>
    public class ObjectIsNotPartitionException : NotFoundException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="ObjectIsNotPartitionException"/>.
        /// </summary>
        public ObjectIsNotPartitionException() : base(Errors.AD_ObjectIsNotPartition)
        {
        }
    }

    /// <summary>
    /// Exception thrown when a object was not found.
    /// </summary>
    public class ObjectNoFoundException : NotFoundException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="ObjectNoFoundException"/>.
        /// </summary>
        /// <param name="dn">Distinguished Name.</param>
        public ObjectNoFoundException(string dn) : base(Errors.AD_ObjectNotFound, dn)
        {
        }
    }

    /// <summary>
    /// Exception thrown when the directory returns a referral.
    /// </summary>
    public class ReferralException : StatusCodeException
    {
        /// <summary>
        /// Reported with HTTP Found (302), so callers treat a referral as a redirect rather than a
        /// failure.
        /// </summary>
        public ReferralException(ErrorDetails errorDetails, System.Uri[] referrals)
            : base(System.Net.HttpStatusCode.Found, errorDetails.Message ?? errorDetails.Code)
        {
            this.errorDetails = errorDetails;
            // Only the DNS host of each referral URI is kept, so the scheme, port and path are
            // dropped. A null array throws here.
            Referrals = referrals.Select(x => x.DnsSafeHost).ToArray();
        }

        /// <summary>
        /// Always set by the constructor; Details assumes it is not null.
        /// </summary>
        private readonly ErrorDetails? errorDetails;

        /// <summary>
        /// Gets error code.
        /// </summary>
        public string? NativeCode => errorDetails?.Code;

        /// <summary>
        /// Gets a list of domains name.
        /// </summary>
        public string[] Referrals { get; }

        /// <summary>
        /// Gets a <see cref="ErrorDetails"/> instance, see http://odata.github.io/RESTier/api/v1/Microsoft.Restier.Core.Submit.ErrorDetails.html.
        /// </summary>
        public override ErrorDetails Details => errorDetails!;
    }

    /// <summary>
    /// Exception thrown when a schema seems to have no structural attributes.
    /// </summary>
    public class SchemaAttrsLoadFailedException : NotFoundException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="SchemaAttrsLoadFailedException"/>.
        /// </summary>
        /// <param name="source">Read-only property that gets the name of the instance from which the cached schema is to be returned.</param>
        public SchemaAttrsLoadFailedException(string source) : base(string.Format(Errors.AD_UnableReadSchemaAttrs, source))
        {
        }
    }

    /// <summary>
    /// Exception thrown when a schema seems to have no structural classes.
    /// </summary>
    public class SchemaClassesLoadFailedException : SchemaLoadFailedException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="SchemaClassesLoadFailedException"/>.
        /// </summary>
        /// <param name="source">Read-only property that gets the name of the instance from which the cached schema is to be returned.</param>
        public SchemaClassesLoadFailedException(string source) : base(string.Format(Errors.AD_UnableReadSchemaClasses, source))
        {
        }
    }

    /// <summary>
    /// Exception thrown when the schema cannot be loaded.
    /// </summary>
    public class SchemaLoadFailedException : NotFoundException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="SchemaLoadFailedException"/>.
        /// </summary>
        /// <param name="message">Message explaining the failure.</param>
        public SchemaLoadFailedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Control exception execution.
    /// </summary>
    public class ScopedQueryException : LdapControlException
    {
        /// <summary>
        /// Adds nothing over LdapControlException; it exists so callers can catch a failing scoped
        /// query separately.
        /// </summary>
        public ScopedQueryException(System.Exception inner, ErrorDetails errorDetails, IEnumerable<string> invalidControls) : base(inner, errorDetails, invalidControls)
        {
        }
    }

    /// <summary>
    /// Invalid control condition.
    /// </summary>
    public class SortFailedException : Common.Contracts.Exceptions.BadRequestException
    {
        /// <summary>
        /// The message is always the sort-failure resource text; the native text stays in
        /// InnerException.
        /// </summary>
        public SortFailedException(System.Exception inner, ErrorDetails errorDetails) : base(Errors.AD_SortFailed, inner)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// Details falls back to the base details when null is passed.
        /// </summary>
        private readonly ErrorDetails? errorDetails;

        /// <summary>
        /// Gets error code.
        /// </summary>
        public string? NativeCode => errorDetails?.Code;

        /// <summary>
        /// Gets a <see cref="ErrorDetails"/> instance, see http://odata.github.io/RESTier/api/v1/Microsoft.Restier.Core.Submit.ErrorDetails.html.
        /// </summary>
        public override ErrorDetails Details => errorDetails ?? base.Details;
    }

    /// <summary>
    /// Exception thrown when the display specifiers cannot be read.
    /// </summary>
    public class SpecifiersLoadFailedException : NotFoundException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="SpecifiersLoadFailedException"/>.
        /// </summary>
        /// <param name="source">Read-only property that gets the name of the instance from which the cached schema is to be returned.</param>
        public SpecifiersLoadFailedException(string source) : base(string.Format(Errors.AD_UnableReadSpecifiers, source))
        {
        }
    }

    /// <summary>
    /// Exception thrown when a we are unable to connect into a DC.
    /// </summary>
    public class UnableConnectDCException : UnavailableException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="UnableConnectDCException"/>.
        /// </summary>
        /// <param name="name">AD domain controller name.</param>
        /// <param name="inner">Original exception that inspired this exception.</param>
        public UnableConnectDCException(string name, System.Exception inner) : base(string.Format(Errors.AD_UnableConnectDC, name, inner.Message), inner) { }
    }

    /// <summary>
    /// Exception thrown when a we are unable to connect into a GC.
    /// </summary>
    public class UnableConnectGCException : UnavailableException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="UnableConnectGCException"/>.
        /// </summary>
        /// <param name="name">AD global catalog or domain controller name.</param>
        /// <param name="inner">Original exception that inspired this exception.</param>
        public UnableConnectGCException(string name, System.Exception inner) : base(string.Format(Errors.AD_UnableConnectGC, name, inner.Message), inner) { }
    }

    /// <summary>
    /// AD Configured wrongly.
    /// </summary>
    public class WrongAccountTypeException : Common.Contracts.Exceptions.BadRequestException
    {
        /// <summary>
        /// The details message is preferred over the native exception's message.
        /// </summary>
        public WrongAccountTypeException(System.Exception nativeException, ErrorDetails errorDetails) : base(errorDetails.Message ?? nativeException.Message, nativeException)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// Falls back to the code when the details carry no message.
        /// </summary>
        public WrongAccountTypeException(ErrorDetails errorDetails) : base(errorDetails.Message ?? errorDetails.Code)
        {
            this.errorDetails = errorDetails;
        }

        /// <summary>
        /// Every constructor sets this; Details uses the null-forgiving operator.
        /// </summary>
        private readonly ErrorDetails? errorDetails;

        /// <summary>
        /// Gets error code.
        /// </summary>
        public string? NativeCode => errorDetails?.Code;

        /// <summary>
        /// Gets a <see cref="ErrorDetails"/> instance, see http://odata.github.io/RESTier/api/v1/Microsoft.Restier.Core.Submit.ErrorDetails.html.
        /// </summary>
        public override ErrorDetails Details => errorDetails!;
    }

    /// <summary>
    /// AD Configured wrongly.
    /// </summary>
    public class WrongPreferredDCException : UnavailableException
    {
        /// <summary>
        /// Instantiate a new instance of <see cref="WrongPreferredDCException"/>.
        /// </summary>
        /// <param name="name">Domain controller name.</param>
        /// <param name="domain">Search domain name.</param>
        public WrongPreferredDCException(string name, string domain) : base(Errors.AD_WrongPreferredDC, name, domain) { }
    }
}
