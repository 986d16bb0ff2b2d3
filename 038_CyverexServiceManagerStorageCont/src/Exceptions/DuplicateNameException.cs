using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using System;

namespace Cyverex.ServiceManager.Storage.Contracts.Exceptions
{
    /// <summary>
    /// Represents a duplicate name exception.
    /// </summary>
    public class DuplicateNameException : ConflictException
    {
        #region Contructors

        /// <summary>
        /// Initializes a new instance of <see cref="DuplicateNameException"/>
        /// </summary>
        /// <param name="typeName"> The item type name. </param>
        /// <param name="name"> The duplicate name. </param>
        /// <param name="inner"> The inner exception. </param>
        public DuplicateNameException(string typeName, string name, Exception inner)
        : base(string.Format(Errors.Storage_UpdateFailedDuplicateName, name, typeName), inner)
        {
        }

        #endregion Contructors

    }
}
