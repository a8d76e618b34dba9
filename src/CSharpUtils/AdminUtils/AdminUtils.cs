/*
 * Writes a Windows shortcut by hand as a binary Shell Link file, with no shell API. The parts go
 * out in a fixed order, because each part's offsets follow from the one before: a 76-byte header,
 * a LinkInfo block holding the target's local path, a UTF-16 working-directory string and a zero
 * terminal block. The run-as-administrator choice only adds one flag bit to the header. Any
 * exception is logged and recorded in the shared CErrorHandler, and the caller sees it only as a
 * false result.
 */
using System;
using System.IO;
using System.Text;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;

namespace CSharpUtils.AdminUtils
{
    internal class AdminUtils
    {
        private static readonly Guid SHELL_LINK_CLSID = new Guid("00021401-0000-0000-C000-000000000046");
        /// <summary>
        /// Link flag bits. HAS_WORKING_DIR and IS_UNICODE announce the UTF-16 working-directory
        /// string written near the end, and HAS_LINK_INFO announces the LinkInfo block.
        /// </summary>
        private const uint HAS_LINK_INFO = 0x02, HAS_WORKING_DIR = 0x10, IS_UNICODE = 0x80, RUN_AS_USER = 0x2000;

        //writes shortcutName in shortcutDir as a Shell Link (.lnk) file that starts targetFolder\exeName in targetFolder
        public static bool CreateShortcut(string shortcutName, string shortcutDir, string targetFolder, string exeName, bool runAsAdmin, ILogger logger = null)
        {
            bool created = false;
            try
            {
                // Trailing backslashes are trimmed first, so both "C:\p\" and "C:\p" give
                // "C:\p\a.exe" for exeName "a.exe".
                string target = targetFolder.TrimEnd('\\') + @"\" + exeName;
                Directory.CreateDirectory(shortcutDir);
                // File.Create replaces an existing file of that name. shortcutName is used exactly
                // as given, with no extension added.
                using (var writer = new BinaryWriter(File.Create(Path.Combine(shortcutDir, shortcutName))))
                {
                    //ShellLinkHeader
                    writer.Write(0x4C);
                    // The int 0x4C written just before is the header size, 76 bytes: 4 size + 16
                    // CLSID + 4 flags + 4 attributes + 24 times + 4 file size + 4 icon + 4 show
                    // command + 12 hot key and reserved.
                    writer.Write(SHELL_LINK_CLSID.ToByteArray());
                    // Both branches are uint, so the flags go out as one 4-byte value:
                    // 0x02|0x10|0x80 = 0x92, or 0x2092 when runAsAdmin is set.
                    writer.Write(HAS_LINK_INFO | HAS_WORKING_DIR | IS_UNICODE | (runAsAdmin ? RUN_AS_USER : 0));
                    writer.Write(0);            //file attributes
                    writer.Write(new byte[24]); //creation, access and write times
                    writer.Write(0);            //file size
                    writer.Write(0);            //icon index
                    writer.Write(1);            //show normal
                    writer.Write(new byte[12]); //hot key and reserved

                    //LinkInfo with the VolumeID and the LocalBasePath of the target
                    byte[] basePath = Encoding.Default.GetBytes(target + "\0");
                    // The LinkInfo header is 28 bytes, the seven ints below. The VolumeID is 17
                    // bytes: four ints plus one zero byte that serves as an empty volume label.
                    const int headerSize = 0x1C, volumeIdSize = 0x11;
                    // LinkInfo size is header + VolumeID + the null-terminated path + one zero
                    // byte for an empty common path suffix. For target "C:\p\a.exe" (11 bytes with
                    // its null) that is 28+17+11+1 = 57, and the suffix offset written below is
                    // 56.
                    writer.Write(headerSize + volumeIdSize + basePath.Length + 1);
                    writer.Write(headerSize);
                    writer.Write(1);                          //VolumeIDAndLocalBasePath
                    writer.Write(headerSize);                 //VolumeID offset
                    writer.Write(headerSize + volumeIdSize);  //LocalBasePath offset
                    writer.Write(0);                          //no network link
                    writer.Write(headerSize + volumeIdSize + basePath.Length); //common path suffix offset
                    writer.Write(volumeIdSize);
                    writer.Write(3);                          //fixed drive
                    writer.Write(0);                          //serial number
                    // Label offset 16 skips the four VolumeID ints and points at the zero byte
                    // written next.
                    writer.Write(0x10);                       //volume label offset
                    writer.Write((byte)0);
                    writer.Write(basePath);
                    writer.Write((byte)0);

                    //StringData: working directory
                    writer.Write((ushort)targetFolder.Length);
                    // The count written before this is in UTF-16 chars, which matches
                    // Encoding.Unicode's two bytes per char. The folder is written untrimmed and
                    // with no terminating null.
                    writer.Write(Encoding.Unicode.GetBytes(targetFolder));

                    // A zero 4-byte block size ends the empty extra data section.
                    writer.Write(0); //terminal block
                }
                // Reached only after the using block has disposed the writer and closed the file.
                created = true;
                logger?.Info($"CreateShortcut - {Path.Combine(shortcutDir, shortcutName)} -> {target}");
            }
            catch (Exception exp)
            {
                logger?.Fatal($"Exception occurred msg:{exp.Message} - exc:{exp} - inn_exc:{(exp.InnerException != null ? exp.InnerException.ToString() : "NULL")}");
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, exp.GetType().ToString(), exp.Message);
            }
            return created;
        }
    }
}
