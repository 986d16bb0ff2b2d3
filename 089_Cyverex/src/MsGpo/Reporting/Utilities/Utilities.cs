/*
 * Little-endian decoders. ByteConverter turns byte arrays into UTF-16 strings, string lists and
 * 32- or 64-bit integers. FileUtil reads zero-terminated UTF-16 strings and 32-bit integers from a
 * FileStream and throws ReportingDataException on a short read.
 */
using System;
using System.Collections;
using System.IO;

using MsGpo.Reporting.Utilities;

namespace MsGpo.Reporting.Utilities
{
    public sealed class ByteConverter
    {
        private ByteConverter()
        {
        }

        /// <summary>
        /// Each byte pair is one UTF-16 code unit, low byte first, and the first zero unit ends the
        /// string, so 41 00 42 00 00 00 gives "AB". An empty array gives null. Each step reads
        /// offset + 1, so an even length is expected.
        /// </summary>
        public static String ConvertToString(byte[] byteValue)
        {
            if (byteValue.Length == 0)
            {
                return null;
            }
            String retString = "";
            for (int offset = 0; offset < byteValue.Length; offset += 2)
            {
                int i = (byteValue[offset + 1] << 8) + byteValue[offset];
                if (i == 0)
                {
                    break;
                }
                retString += Convert.ToChar(i).ToString();
            }
            return retString;
        }

        public static uint ConvertToUInt32(byte[] byteValue)
        {
            uint retValue = 0;
            // Uses only the first four bytes, taking the last of them first, so 2C 01 00 00 gives
            // 0x12C = 300.
            for (int offset = 3; offset >= 0; offset--)
            {
                retValue = (retValue << 8) + byteValue[offset];
            }
            return retValue;
        }

        public static ulong ConvertToUInt64(byte[] byteValue)
        {
            ulong retValue = 0;
            for (int offset = 7; offset >= 0; offset--)
            {
                retValue = (retValue << 8) + byteValue[offset];
            }
            return retValue;
        }

        /// <summary>
        /// Works the same as ConvertToUInt64 but returns a signed value, so a last byte of 0x80 or
        /// more gives a negative result.
        /// </summary>
        public static long ConvertToQWord(byte[] byteValue)
        {
            long retValue = 0;
            for (int offset = 7; offset >= 0; offset--)
            {
                retValue = (retValue << 8) + byteValue[offset];
            }
            return retValue;
        }

        /// <summary>
        /// Reads zero-terminated strings until a double zero, so 41 00 00 00 42 00 00 00 00 00
        /// gives {"A", "B"}. A last string without a terminator is dropped, because only a zero
        /// unit adds a string to the list.
        /// </summary>
        public static String[] ConvertToStrings(byte[] byteValue)
        {
            ArrayList list = new ArrayList();
            int offset = 0;
            while (offset < byteValue.Length)
            {
                String retString = "";
                for (; offset < byteValue.Length; offset+=2)
                {
                    int i = (byteValue[offset + 1] << 8) + byteValue[offset];
                    if (i == 0)
                    {
                        list.Add(retString);
                        break;
                    }
                    retString += Convert.ToChar(i).ToString();
                }
                // The inner loop stopped on a terminator, so step past it, then end at the end of
                // the data or at a second zero unit.
                if (offset < byteValue.Length)
                {
                    offset += 2;
                    if (offset >= byteValue.Length)
                    {
                        break;
                    }
                    if (((byteValue[offset + 1] << 8) + byteValue[offset]) == 0)
                    {
                        break;
                    }
                }
            }
            String[] retVal = new String[list.Count];
            list.CopyTo(retVal);
            return retVal;
        }
    }

    public sealed class FileUtil
    {
        private FileUtil()
        {
        }

        /// <summary>
        /// str starts as null, so an immediate terminator returns null rather than an empty string.
        /// Reaching end of file before a terminator makes ReadChar throw.
        /// </summary>
        internal static String ReadString(FileStream fsFile)
        {
            String str = null;
            while (true)
            {
                char ch = ReadChar(fsFile);
                if (ch == '\0')
                    break;
                str += ch;
            }
            return str;
        }

        internal static char ReadChar(FileStream fsFile)
        {
            byte[] bytes = new byte[2];
            if (fsFile.Read(bytes, 0, 2) != 2)
                throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", fsFile.Name, null, null);

            return Convert.ToChar((((int)bytes[1]) << 8) + (int)bytes[0]);
        }

        internal static int ReadInt(FileStream fsFile)
        {
            byte[] bytes = new byte[4];
            if (fsFile.Read(bytes, 0, 4) != 4)
                throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", fsFile.Name, null, null);

            // Little-endian, and written with nested shifts. Bytes 01 00 00 00 give 1, bytes 2C 01 00 00 give 300.
            return (((((((int)bytes[3]) << 8) + (int)bytes[2]) << 8) + (int)bytes[1]) << 8) + (int)bytes[0];
        }
    }
}
