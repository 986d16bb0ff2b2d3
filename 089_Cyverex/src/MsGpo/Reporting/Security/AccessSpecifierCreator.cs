using System;
using System.Security.AccessControl;

namespace MsGpo.Reporting.Security
{
    /// <summary>
    /// Turns the access mask of an ACE into standard (grouped) and custom (individual) access
    /// specifiers, using the mappings of one object type.
    /// </summary>
    public abstract class AccessSpecifierCreator
    {
        private readonly AccessMapper standardMapper;
        private readonly AccessMapper customMapper;

        protected AccessSpecifierCreator(AccessMapper standardMapper, AccessMapper customMapper)
        {
            this.standardMapper = standardMapper;
            this.customMapper = customMapper;
        }

        /// <summary>
        /// Starts both mapping lists again from their first entry.
        /// </summary>
        public void Reset()
        {
            standardMapper.Reset();
            customMapper.Reset();
        }

        /// <summary>
        /// Gives the next grouped access held in mask and takes its bits out of mask.
        /// </summary>
        public bool GetNextStandardItem(GenericAce ace, ref uint mask, out Object item)
        {
            item = standardMapper.GetNext(ace, ref mask, out var access) ? new GroupedAccess(access) : null;
            return item != null;
        }

        /// <summary>
        /// Gives the next individual access held in mask and takes its bits out of mask.
        /// </summary>
        public bool GetNextCustomItem(GenericAce ace, ref uint mask, out Object item)
        {
            item = customMapper.GetNext(ace, ref mask, out var access) ? new IndividualAccess(access) : null;
            return item != null;
        }
    }

    /// <summary>
    /// Walks a list of mappings in order; a mapping matches when all its bits are still in the mask
    /// and, for a mapping with an object guid, when the ACE is an object ACE of that guid.
    /// </summary>
    public class AccessMapper
    {
        private readonly Mapping[] mappings;
        private int position;

        public AccessMapper(Mapping[] mappings)
        {
            this.mappings = mappings ?? Array.Empty<Mapping>();
        }

        public void Reset()
        {
            position = 0;
        }

        public bool GetNext(GenericAce ace, ref uint mask, out Object access)
        {
            while (position < mappings.Length)
            {
                var mapping = mappings[position++];
                if (mapping.Mask == 0 || (mask & mapping.Mask) != mapping.Mask)
                {
                    continue;
                }

                if (mapping.ObjectGuid != null &&
                    !(ace is ObjectAce objectAce && objectAce.ObjectAceType == new Guid(mapping.ObjectGuid)))
                {
                    continue;
                }

                mask &= ~mapping.Mask;
                access = mapping.Access;
                return true;
            }

            access = null;
            return false;
        }
    }

    /// <summary>
    /// This class is responsible for creating the correct standard and custom
    /// access specifiers for a file system object.
    /// </summary>
    public class FileAccessSpecifierCreator : AccessSpecifierCreator
    {
        // File ACE constants from winnt.h
        private const uint FILE_ALL_ACCESS = 0x001F01FF;
        private const uint FILE_MODIFY = 0x001301BF;
        private const uint FILE_READ_EXECUTE = 0x001200A9;
        private const uint FILE_READ = 0x00120089;
        private const uint FILE_WRITE = 0x00100116;

        public FileAccessSpecifierCreator()
            : base(new AccessMapper(standardMappings), new AccessMapper(customMappings))
        {
        }

        /// <summary>
        /// Wider groups come first, so the widest match is tried first.
        /// </summary>
        private static Mapping[] standardMappings =
        {
            new Mapping(FILE_ALL_ACCESS, FileGroupedAccess.FullControl),
            new Mapping(FILE_MODIFY, FileGroupedAccess.Modify),
            new Mapping(FILE_READ_EXECUTE, FileGroupedAccess.ReadandExecute),
            new Mapping(FILE_READ, FileGroupedAccess.Read),
            new Mapping(FILE_WRITE, FileGroupedAccess.Write)
        };

        private static Mapping[] customMappings =
        {
            new Mapping(0x00000020, FileIndividualAccess.TraverseFolderExecuteFile),
            new Mapping(0x00000001, FileIndividualAccess.ListFolderReadData),
            new Mapping(0x00000080, FileIndividualAccess.ReadAttributes),
            new Mapping(0x00000008, FileIndividualAccess.ReadExtendedAttributes),
            new Mapping(0x00000002, FileIndividualAccess.CreateFilesWriteData),
            new Mapping(0x00000004, FileIndividualAccess.CreateFoldersAppendData),
            new Mapping(0x00000100, FileIndividualAccess.WriteAttributes),
            new Mapping(0x00000010, FileIndividualAccess.WriteExtendedAttributes),
            new Mapping(0x00000040, FileIndividualAccess.DeleteSubfoldersAndFiles),
            new Mapping(0x00010000, FileIndividualAccess.Delete),
            new Mapping(0x00020000, FileIndividualAccess.ReadPermissions),
            new Mapping(0x00040000, FileIndividualAccess.ChangePermissions),
            new Mapping(0x00080000, FileIndividualAccess.TakeOwnership)
        };
    }
}
