/*
 * Wraps a DirectoryServices DirectoryEntry behind IDirectoryEntry and logs each property read and
 * write at debug level. Writes made with SetProperty stay local until Commit calls CommitChanges.
 */
using System;
using System.DirectoryServices;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery.Services
{
    internal class DirectoryEntryProxy : IDirectoryEntry, IDisposable
    {
        DirectoryEntry entry;
        ILog log;

        internal DirectoryEntryProxy(DirectoryEntry entry, ILog log)
        {
            this.entry = entry;
            this.log = log;
        }

        internal DirectoryEntryProxy(string path, ILog log)
        {
            log?.Debug("GetDirectoryEntry: " + path);
            this.entry = new DirectoryEntry(path);
            this.log = log;
        }

        public void Commit()
        {
            entry.CommitChanges();
        }

        public T GetProperty<T>(string name)
        {
            log?.Debug("Get " + name);
            // This is an unboxing cast, so T must match the stored type exactly. A missing
            // attribute yields null, which throws when T is a value type.
            T value = (T)entry.Properties[name].Value;
            log?.Debug("    " + value);
            return value;
        }

        public void SetProperty(string name, object value)
        {
            log?.Debug($"Set {name} = {value}");
            entry.Properties[name].Value = value;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~DirectoryEntryProxy()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both the Dispose and finalizer paths release the entry. The field is then cleared, so a
        /// second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.entry?.Dispose();
            this.entry = null;
        }
    }
}
