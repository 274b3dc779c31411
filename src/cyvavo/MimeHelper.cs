/*
 * Chooses content types for files moved between local disk and an online store, keyed by file
 * extension. MapCreateFormat picks the type used when uploading. MapExportFormat picks the type
 * used when exporting back, along with the online document kind. Both handle a short list of
 * common office, text and image formats themselves and send every other extension to MimeType.
 * MimeType checks a large built-in table, then MimeTypeFromRegistry, then falls back to
 * "application/octet-stream". Every method is static and no state is shared, so calls can be made
 * in any order.
 */
using System;
using System.Web;

namespace cyvavo
{
    /// <summary>
    /// Has only static methods and no fields. The two Map methods depend on MimeType, which depends
    /// on MimeTypeFromRegistry, so a change to the lower lookups can change what the Map methods
    /// return for any extension they do not list themselves.
    /// </summary>
    class MimeHelper
    {
        /// <summary>
        /// Picks the content type to send when a local file is uploaded. createFormat is always
        /// overwritten, and is first set to "" so no caller value survives. It returns true for the
        /// explicitly listed extensions and for extensions the table maps to "text/plain". It
        /// returns false when the type comes from the general lookup. A null extension throws on
        /// ToLower.
        /// </summary>
        public static bool MapCreateFormat(String ext, ref String createFormat) {
            // Every branch below replaces this value with a non-empty string. Callers therefore
            // never receive the empty string from this method.
            createFormat = "";
            // Example: ".Docx" is lowercased to ".docx" and takes the word-processing case. The
            // flag is never touched on that path, so the method returns true.
            bool convert = true;

            // Matching is case-insensitive, so ".DOCX" and ".docx" take the same branch.
            switch (ext.ToLower())
            {
                // The two HTML spellings share one result. The same pair also appears in
                // MapExportFormat and in the MimeType table, so a new spelling must be added in
                // all three places to behave the same on upload, export and direct lookup.
                case ".html":
                case ".htm":
                    createFormat = "text/html"; break;
                // The MimeType table has an entry with the same value for ".txt". This case simply
                // returns before that lookup is needed.
                case ".txt": // MIME Text
                    createFormat = "text/plain"; break;
                
                // RTF, DOCX, ODT, XLSX and ODS get exactly the same type strings in
                // MapExportFormat. An uploaded file of one of these kinds and its later export
                // therefore carry the same content type.
                case ".rtf":
                    createFormat = "application/rtf"; break;
                case ".docx":
                    createFormat = "application/vnd.openxmlformats-officedocument.wordprocessingml.document"; break;
                case ".odt":
                    createFormat = "application/vnd.oasis.opendocument.text"; break;
                case ".xlsx":
                    createFormat = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"; break;
                case ".ods":
                    // The identical string is used for ".ods" in MapExportFormat and in the
                    // MimeType table, so all three paths agree on this extension.
                    createFormat = "application/x-vnd.oasis.opendocument.spreadsheet"; break;

                // The image cases exist only on upload, and here they return true. MapExportFormat
                // has no image cases, so an exported ".jpg" gets the same "image/jpeg" from the
                // MimeType table but returns false.
                case ".jpg":
                case ".jpeg":
                    createFormat = "image/jpeg"; break;

                case ".png":
                    // Other image extensions do not get this treatment. For example, ".gif" falls
                    // to the default branch, looks up "image/gif" and returns false, while ".png"
                    // returns true from this case.
                    createFormat = "image/png"; break;

                case ".svg":
                    // The MimeType table has no ".svg" entry, so this case is the only place
                    // ".svg" gets a fixed type. On export it depends on the registry, and becomes
                    // "application/octet-stream" when the machine has no Content Type for it.
                    createFormat = "image/svg+xml"; break;

                // ".odp" is deliberately given the same presentation type as ".pptx", not an
                // OpenDocument type.
                case ".pptx":
                case ".odp":
                    createFormat = "application/vnd.openxmlformats-officedocument.presentationml.presentation"; break;

                // Extensions not listed above go through the full table and the registry.
                default:
                    // The extension is lowercased here and again inside MimeType and
                    // MimeTypeFromRegistry. Lowercasing twice gives the same text, so the repeats
                    // do no harm. MimeType returns a table string, a registry value, or
                    // "application/octet-stream", and never an empty string.
                    String mimeType = MimeType(ext.ToLower());
                    // A "text/plain" result is kept as plain text and reported the same way as the
                    // explicit cases, so the convert flag stays true. This is how ".c", ".xml" and
                    // ".log" end up; all three map to "text/plain" in the table.
                    if (mimeType == "text/plain") // Default MimeType: otherwise we mess with video files
                    {
                        // This sets the literal rather than mimeType, but the two are equal on
                        // this branch. Example: ".java" looks up "text/plain", so the method
                        // returns true with that type.
                        createFormat = "text/plain"; // no conversion at all
                    }
                    else
                    {
                        // Any other looked-up type, such as "video/mpeg" for ".mpg", is passed
                        // through unchanged and the flag is cleared.
                        createFormat = mimeType; // give it a try.
                        if (mimeType.Length == 0)
                        {
                            createFormat = "application/octet-stream";
                        }

                        // The flag is cleared only on this branch, so every case except a non-text
                        // lookup returns true.
                        convert = false;
                    }
                    break;
            }

            // Worked results: ".PDF" becomes ".pdf", is not an explicit case, looks up
            // "application/pdf" and returns false. ".conf" looks up "text/plain" and returns true.
            // An extension found neither in the table nor in the registry returns false with
            // "application/octet-stream".
            return convert;
        }

        /// <summary>
        /// Picks the type to export a file back to, and the online document kind it is stored as.
        /// exportMimeType is always reset first. docsMimeType is written only for the listed office
        /// and text extensions. On the default branch it keeps whatever the caller passed in, so
        /// callers should set it before the call if they read it afterwards. The return value
        /// follows the same rule as MapCreateFormat.
        /// </summary>
        public static bool MapExportFormat(String ext, ref String exportMimeType, ref String docsMimeType) {
            // Unlike docsMimeType, this ref is reset here and reassigned on every branch. A caller
            // can read it afterwards without seeding it first.
            exportMimeType = "";
            // Same rule as on upload: the flag stays true unless the default branch finds a type
            // other than "text/plain".
            bool convert = true;

            // The cases here match MapCreateFormat for the office and text formats, but there are
            // no image cases. ".jpg", ".png" and ".svg" go through the default lookup instead.
            switch (ext.ToLower())
            {
                case ".html":
                case ".htm":
                    exportMimeType = "text/html";
                    // HTML, text, RTF, ODT and DOCX all map to the document kind. Only the export
                    // format differs between them.
                    docsMimeType = "application/vnd.google-apps.document";
                    break;
                // ".txt" is exported as plain text while still stored as the document kind. It
                // never reaches the MimeType lookup.
                case ".txt": // MIME Text
                    exportMimeType = "text/plain";
                    docsMimeType = "application/vnd.google-apps.document";
                    break;

                case ".rtf":
                    exportMimeType = "application/rtf";
                    docsMimeType = "application/vnd.google-apps.document";
                    break;
                // ODT exports as OpenDocument text even though it is stored as the same document
                // kind as DOCX. The export type follows the local extension, not the stored kind.
                case ".odt":
                    exportMimeType = "application/vnd.oasis.opendocument.text";
                    docsMimeType = "application/vnd.google-apps.document";
                    break;
                case ".docx":
                    exportMimeType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                    docsMimeType = "application/vnd.google-apps.document";
                    break;
                // XLSX and ODS both map to the spreadsheet kind.
                case ".xlsx":
                    exportMimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    docsMimeType = "application/vnd.google-apps.spreadsheet";
                    break;
                // The same "x-vnd" string is used here as on upload, so a spreadsheet uploaded
                // from ".ods" exports back with an identical type.
                case ".ods":
                    exportMimeType = "application/x-vnd.oasis.opendocument.spreadsheet";
                    docsMimeType = "application/vnd.google-apps.spreadsheet";
                    break;

                // As in MapCreateFormat, ".odp" exports in the PPTX format.
                case ".pptx":
                case ".odp":
                    exportMimeType = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                    // Only ".pptx" and ".odp" set the presentation kind. ".ppt" and ".pps" are not
                    // listed here, so they fall to the default branch, get
                    // "application/vnd.ms-powerpoint" from the table and leave docsMimeType as it
                    // was passed in.
                    docsMimeType = "application/vnd.google-apps.presentation";
                    break;

                // The fallback is the same as in MapCreateFormat. docsMimeType is left untouched
                // here.
                default: 
                    // Every extension not listed above arrives here. That includes images and
                    // legacy office formats such as ".doc" and ".xls", whose types come from the
                    // MimeType table.
                    String mimeType = MimeType(ext.ToLower());
                    // A plain-text result keeps the convert flag true, exactly as on upload.
                    if (mimeType == "text/plain") // Default MimeType: otherwise we mess with video files
                    {
                        // Only an exact "text/plain" result takes this branch. For example, ".csv"
                        // looks up "text/csv" and goes to the else branch with false, while ".log"
                        // comes here and returns true.
                        exportMimeType = "text/plain"; // no conversion at all
                    }
                    else
                    {
                        // Example: ".zip" yields "application/zip", docsMimeType is left
                        // unchanged, and the method returns false.
                        exportMimeType = mimeType; // give it a try.
                        if (mimeType.Length == 0)
                        {
                            exportMimeType = "application/octet-stream";
                        }

                        // A false result always means docsMimeType was not written by this call. A
                        // true result does not guarantee it was written either: plain-text lookups
                        // such as ".xml" also skip it and still return true.
                        convert = false;
                    }
                    break;
            }

            // Example: ".XLSX" becomes ".xlsx" and sets the spreadsheet export type and the
            // spreadsheet kind. The flag is untouched, so the method returns true.
            return convert;
        }

        /// <summary>
        /// Looks up a content type for an extension such as ".pdf", including the leading dot. The
        /// built-in table is checked first, then the registry, then "application/octet-stream", so
        /// the result is never an empty string. A null extension throws before any lookup.
        /// </summary>
        public static String MimeType(String ext)
        {
            // This starts empty, but every path assigns it before return.
            String cs = "";
            // The case labels are all lowercase, so lowercasing the input is what makes lookups
            // case-insensitive. A label containing an uppercase letter would never match.
            switch (ext.ToLower())
            {
                // ".website" and ".url" are treated as plain text. Through MapCreateFormat and
                // MapExportFormat that keeps the convert flag true.
                case ".website":
                    cs = "text/plain";
                    break;
                // This is listed explicitly with the generic binary type, so the result does not
                // depend on the registry. The fallback at the end gives the same string only when
                // the registry has no value for the extension.
                case ".lnk":
                    cs = "application/octet-stream";
                    break;
                // ".csv", ".tab" and ".tsv" get text subtypes other than "text/plain". The Map
                // methods therefore treat them as pass-through types and return false for them.
                case ".csv":
                    cs = "text/csv";
                    break;
                case ".tab":
                    cs = "text/tab-separated-values";
                    break;
                case ".tsv":
                    cs = "text/tab-separated-values";
                    break;
                // This duplicates the explicit ".txt" cases in both Map methods, so it only
                // matters to direct callers of MimeType.
                case ".txt":
                    cs = "text/plain";
                    break;
                case ".html":
                    cs = "text/html";
                    break;
                case ".htm":
                    cs = "text/html";
                    break;
                // ".doc", ".dot", ".w6w", ".wiz" and ".word" all share this type. None of them is
                // an explicit case in the Map methods, so they return false with
                // "application/msword".
                case ".doc":
                    cs = "application/msword";
                    break;
                case ".docx":
                    cs = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                    break;
                case ".ods":
                    cs = "application/x-vnd.oasis.opendocument.spreadsheet";
                    break;
                case ".odt":
                    cs = "application/vnd.oasis.opendocument.text";
                    break;
                case ".rtf":
                    cs = "application/rtf";
                    break;
                // ".sxw" appears only in this table. Through either Map method it is a
                // pass-through type with a false result.
                case ".sxw":
                    cs = "application/vnd.sun.xml.writer";
                    break;
                case ".xlsx":
                    cs = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    break;
                // ".xls", and ".xla" through ".xlw", map to "application/vnd.ms-excel", while
                // ".xl" maps to "application/excel". On export these leave docsMimeType untouched
                // and return false.
                case ".xls":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".ppt":
                    cs = "application/vnd.ms-powerpoint";
                    break;
                // ".pptx" maps to the older PowerPoint type here. MapCreateFormat and
                // MapExportFormat catch ".pptx" before calling this method, so this entry only
                // affects direct callers.
                case ".pptx":
                    cs = "application/vnd.ms-powerpoint";
                    break;
                case ".pps":
                    cs = "application/vnd.ms-powerpoint";
                    break;
                // Both Map methods return false with this type, because ".pdf" is neither an
                // explicit case nor plain text.
                case ".pdf":
                    cs = "application/pdf";
                    break;
                case ".url":
                    cs = "text/plain";
                    break;

                // From here the entries are in mostly alphabetical order. Order has no effect on
                // matching, because a string switch picks the single case equal to the input.
                // Duplicate labels would not compile, so each extension can appear only once.
                case ".3dm":
                    cs = "x-world/x-3dmf";
                    break;
                case ".3dmf":
                    cs = "x-world/x-3dmf";
                    break;
                // ".a", ".arc", ".bin", ".com", ".exe", ".o" and several archive extensions are
                // given the generic binary type directly. This fixes their result before any
                // registry value could apply.
                case ".a":
                    cs = "application/octet-stream";
                    break;
                case ".aab":
                    cs = "application/x-authorware-bin";
                    break;
                case ".aam":
                    cs = "application/x-authorware-map";
                    break;
                case ".aas":
                    cs = "application/x-authorware-seg";
                    break;
                case ".abc":
                    cs = "text/vnd.abc";
                    break;
                case ".acgi":
                    cs = "text/html";
                    break;
                case ".afl":
                    cs = "video/animaflex";
                    break;
                // ".ai", ".eps" and ".ps" share the PostScript type.
                case ".ai":
                    cs = "application/postscript";
                    break;
                // The three AIFF spellings share one audio type.
                case ".aif":
                    cs = "audio/aiff";
                    break;
                case ".aifc":
                    cs = "audio/aiff";
                    break;
                case ".aiff":
                    cs = "audio/aiff";
                    break;
                case ".aim":
                    cs = "application/x-aim";
                    break;
                case ".aip":
                    cs = "text/x-audiosoft-intra";
                    break;
                case ".ani":
                    cs = "application/x-navi-animation";
                    break;
                case ".aos":
                    cs = "application/x-nokia-9000-communicator-add-on-software";
                    break;
                case ".aps":
                    cs = "application/mime";
                    break;
                case ".arc":
                    cs = "application/octet-stream";
                    break;
                case ".arj":
                    cs = "application/arj";
                    break;
                case ".art":
                    cs = "image/x-jg";
                    break;
                case ".asf":
                    cs = "video/x-ms-asf";
                    break;
                case ".asm":
                    cs = "text/x-asm";
                    break;
                case ".asp":
                    cs = "text/asp";
                    break;
                case ".asx":
                    cs = "video/x-ms-asf";
                    break;
                case ".au":
                    cs = "audio/basic";
                    break;
                // ".avi" gets "video/avi" here. Through the Map methods it is passed through
                // unchanged with a false result, which keeps video files out of the plain-text
                // path.
                case ".avi":
                    cs = "video/avi";
                    break;
                case ".avs":
                    cs = "video/avs-video";
                    break;
                case ".bcpio":
                    cs = "application/x-bcpio";
                    break;
                case ".bin":
                    cs = "application/octet-stream";
                    break;
                // ".bm" and ".bmp" share the bitmap type.
                case ".bm":
                    cs = "image/bmp";
                    break;
                case ".bmp":
                    cs = "image/bmp";
                    break;
                case ".boo":
                    cs = "application/book";
                    break;
                case ".book":
                    cs = "application/book";
                    break;
                // ".boz" maps to the same bzip2 type as ".bz2", while ".bz" has its own type.
                case ".boz":
                    cs = "application/x-bzip2";
                    break;
                case ".bsh":
                    cs = "application/x-bsh";
                    break;
                case ".bz":
                    cs = "application/x-bzip";
                    break;
                case ".bz2":
                    cs = "application/x-bzip2";
                    break;
                // Source-code extensions map to "text/plain". Through the Map methods they are
                // then treated as plain text rather than given a specific type.
                case ".c":
                    cs = "text/plain";
                    break;
                // The plus signs are ordinary characters in this label. An input matches only if
                // it contains them exactly, since lowercasing leaves them unchanged.
                case ".c++":
                    cs = "text/plain";
                    break;
                case ".cat":
                    cs = "application/vnd.ms-pki.seccat";
                    break;
                case ".cc":
                    cs = "text/plain";
                    break;
                case ".cpp":
                    cs = "text/plain";
                    break;
                case ".ccad":
                    cs = "application/clariscad";
                    break;
                case ".cco":
                    cs = "application/x-cocoa";
                    break;
                case ".cdf":
                    cs = "application/cdf";
                    break;
                // ".cer" and ".crt" share a certificate type, while ".der" at its own entry uses a
                // different one.
                case ".cer":
                    cs = "application/pkix-cert";
                    break;
                case ".cha":
                    cs = "application/x-chat";
                    break;
                case ".chat":
                    cs = "application/x-chat";
                    break;
                // Compiled ".class" files get a non-text type, while ".java" and ".jav" later map
                // to "text/plain".
                case ".class":
                    cs = "application/java";
                    break;
                case ".com":
                    cs = "application/octet-stream";
                    break;
                case ".conf":
                    cs = "text/plain";
                    break;
                case ".cpio":
                    cs = "application/x-cpio";
                    break;
                case ".cpt":
                    cs = "application/x-cpt";
                    break;
                case ".crl":
                    cs = "application/pkcs-crl";
                    break;
                case ".crt":
                    cs = "application/pkix-cert";
                    break;
                case ".csh":
                    cs = "application/x-csh";
                    break;
                // Although textual, ".css" maps to "text/css" rather than "text/plain". The Map
                // methods therefore pass it through with false.
                case ".css":
                    cs = "text/css";
                    break;
                case ".cxx":
                    cs = "text/plain";
                    break;
                case ".dcr":
                    cs = "application/x-director";
                    break;
                case ".deepv":
                    cs = "application/x-deepv";
                    break;
                case ".def":
                    cs = "text/plain";
                    break;
                case ".der":
                    cs = "application/x-x509-ca-cert";
                    break;
                case ".dif":
                    cs = "video/x-dv";
                    break;
                case ".dir":
                    cs = "application/x-director";
                    break;
                case ".dl":
                    cs = "video/dl";
                    break;
                case ".dot":
                    cs = "application/msword";
                    break;
                // ".dotx" is listed as plain text, so it goes through the plain-text path in the
                // Map methods.
                case ".dotx":
                    cs = "text/plain";
                    break;
                case ".dp":
                    cs = "application/commonground";
                    break;
                case ".drw":
                    cs = "application/drafting";
                    break;
                case ".dump":
                    cs = "application/octet-stream";
                    break;
                case ".dv":
                    cs = "video/x-dv";
                    break;
                case ".dvi":
                    cs = "application/x-dvi";
                    break;
                case ".dwf":
                    cs = "model/vnd.dwf";
                    break;
                // ".dwg", ".dxf" and ".svf" all share one drawing type.
                case ".dwg":
                    cs = "image/vnd.dwg";
                    break;
                case ".dxf":
                    cs = "image/vnd.dwg";
                    break;
                case ".dxr":
                    cs = "application/x-director";
                    break;
                case ".el":
                    cs = "text/x-script.elisp";
                    break;
                case ".elc":
                    cs = "application/x-elc";
                    break;
                case ".env":
                    cs = "application/x-envoy";
                    break;
                case ".eps":
                    cs = "application/postscript";
                    break;
                case ".es":
                    cs = "application/x-esrehber";
                    break;
                case ".etx":
                    cs = "text/x-setext";
                    break;
                case ".evy":
                    cs = "application/envoy";
                    break;
                case ".exe":
                    cs = "application/octet-stream";
                    break;
                // The Fortran extensions split in two: ".f" and ".f90" are "text/plain" and return
                // true through the Map methods, while ".f77" and ".for" are "text/x-fortran" and
                // return false.
                case ".f":
                    cs = "text/plain";
                    break;
                case ".f77":
                    cs = "text/x-fortran";
                    break;
                case ".f90":
                    cs = "text/plain";
                    break;
                case ".fdf":
                    cs = "application/vnd.fdf";
                    break;
                case ".fif":
                    cs = "image/fif";
                    break;
                case ".fli":
                    cs = "video/fli";
                    break;
                case ".flo":
                    cs = "image/florian";
                    break;
                case ".flx":
                    cs = "text/vnd.fmi.flexstor";
                    break;
                case ".fmf":
                    cs = "video/x-atomic3d-feature";
                    break;
                case ".for":
                    cs = "text/x-fortran";
                    break;
                case ".fpx":
                    cs = "image/vnd.fpx";
                    break;
                case ".frl":
                    cs = "application/freeloader";
                    break;
                case ".funk":
                    cs = "audio/make";
                    break;
                case ".g":
                    cs = "text/plain";
                    break;
                case ".g3":
                    cs = "image/g3fax";
                    break;
                // ".gif" has no explicit case in either Map method, so this entry decides its type
                // on both upload and export, with a false result.
                case ".gif":
                    cs = "image/gif";
                    break;
                case ".gl":
                    cs = "video/gl";
                    break;
                case ".gsd":
                    cs = "audio/x-gsm";
                    break;
                case ".gsm":
                    cs = "audio/x-gsm";
                    break;
                case ".gsp":
                    cs = "application/x-gsp";
                    break;
                case ".gss":
                    cs = "application/x-gss";
                    break;
                case ".gtar":
                    cs = "application/x-gtar";
                    break;
                // ".gz" and ".gzip" share one type. ".tgz" and ".z" use "application/x-compressed"
                // instead.
                case ".gz":
                    cs = "application/x-gzip";
                    break;
                case ".gzip":
                    cs = "application/x-gzip";
                    break;
                // C and C++ header extensions ".h", ".hh" and ".hpp" are plain text, like the
                // source extensions.
                case ".h":
                    cs = "text/plain";
                    break;
                case ".hdf":
                    cs = "application/x-hdf";
                    break;
                case ".help":
                    cs = "application/x-helpfile";
                    break;
                case ".hgl":
                    cs = "application/vnd.hp-hpgl";
                    break;
                case ".hh":
                    cs = "text/plain";
                    break;
                case ".hpp":
                    cs = "text/plain";
                    break;
                case ".hlb":
                    cs = "text/x-script";
                    break;
                case ".hlp":
                    cs = "application/hlp";
                    break;
                case ".hpg":
                    cs = "application/vnd.hp-hpgl";
                    break;
                case ".hpgl":
                    cs = "application/vnd.hp-hpgl";
                    break;
                case ".hqx":
                    cs = "application/binhex";
                    break;
                case ".hta":
                    cs = "application/hta";
                    break;
                case ".htc":
                    cs = "text/x-component";
                    break;
                // ".htmls", ".htx", ".shtml" and ".acgi" map to "text/html". Through the Map
                // methods they return false, unlike ".html" and ".htm", which the explicit cases
                // catch and return true.
                case ".htmls":
                    cs = "text/html";
                    break;
                case ".htt":
                    cs = "text/webviewhtml";
                    break;
                case ".htx":
                    cs = "text/html";
                    break;
                case ".ice":
                    cs = "x-conference/x-cooltalk";
                    break;
                case ".ico":
                    cs = "image/x-icon";
                    break;
                case ".idc":
                    cs = "text/plain";
                    break;
                case ".ief":
                    cs = "image/ief";
                    break;
                case ".iefs":
                    cs = "image/ief";
                    break;
                case ".iges":
                    cs = "application/iges";
                    break;
                case ".igs":
                    cs = "application/iges";
                    break;
                case ".ima":
                    cs = "application/x-ima";
                    break;
                case ".imap":
                    cs = "application/x-httpd-imap";
                    break;
                case ".inf":
                    cs = "application/inf";
                    break;
                case ".ins":
                    cs = "application/x-internett-signup";
                    break;
                case ".ip":
                    cs = "application/x-ip2";
                    break;
                case ".isu":
                    cs = "video/x-isvideo";
                    break;
                case ".it":
                    cs = "audio/it";
                    break;
                case ".iv":
                    cs = "application/x-inventor";
                    break;
                case ".ivr":
                    cs = "i-world/i-vrml";
                    break;
                case ".ivy":
                    cs = "application/x-livescreen";
                    break;
                case ".jam":
                    cs = "audio/x-jam";
                    break;
                case ".jav":
                    cs = "text/plain";
                    break;
                case ".java":
                    cs = "text/plain";
                    break;
                case ".jcm":
                    cs = "application/x-java-commerce";
                    break;
                // ".jfif", ".jfif-tbnl", ".jpe", ".jpeg" and ".jpg" all give "image/jpeg". On
                // export, ".jpg" and ".jpeg" reach these entries because MapExportFormat has no
                // image cases.
                case ".jfif":
                    cs = "image/jpeg";
                    break;
                case ".jfif-tbnl":
                    cs = "image/jpeg";
                    break;
                case ".jpe":
                    cs = "image/jpeg";
                    break;
                case ".jpeg":
                    cs = "image/jpeg";
                    break;
                case ".jpg":
                    cs = "image/jpeg";
                    break;
                case ".jps":
                    cs = "image/x-jps";
                    break;
                // ".js" is plain text here, so both Map methods keep it as "text/plain" and return
                // true.
                case ".js":
                    cs = "text/plain";
                    break;
                case ".jut":
                    cs = "image/jutvision";
                    break;
                case ".kar":
                    cs = "audio/midi";
                    break;
                case ".ksh":
                    cs = "application/x-ksh";
                    break;
                case ".la":
                    cs = "audio/nspaudio";
                    break;
                case ".lam":
                    cs = "audio/x-liveaudio";
                    break;
                // ".latex" and ".ltx" share one type.
                case ".latex":
                    cs = "application/x-latex";
                    break;
                case ".lha":
                    cs = "application/octet-stream";
                    break;
                case ".lhx":
                    cs = "application/octet-stream";
                    break;
                case ".list":
                    cs = "text/plain";
                    break;
                case ".lma":
                    cs = "audio/nspaudio";
                    break;
                case ".log":
                    cs = "text/plain";
                    break;
                case ".lsp":
                    cs = "application/x-lisp";
                    break;
                case ".lst":
                    cs = "text/plain";
                    break;
                case ".lsx":
                    cs = "text/x-la-asf";
                    break;
                case ".ltx":
                    cs = "application/x-latex";
                    break;
                case ".lzh":
                    cs = "application/octet-stream";
                    break;
                case ".lzx":
                    cs = "application/octet-stream";
                    break;
                // The single-letter ".m" is plain text, while ".s" and ".p" map to other text
                // subtypes.
                case ".m":
                    cs = "text/plain";
                    break;
                case ".m1v":
                    cs = "video/mpeg";
                    break;
                case ".m2a":
                    cs = "audio/mpeg";
                    break;
                case ".m2v":
                    cs = "video/mpeg";
                    break;
                case ".m3u":
                    cs = "audio/x-mpequrl";
                    break;
                case ".man":
                    cs = "application/x-troff-man";
                    break;
                case ".map":
                    cs = "application/x-navimap";
                    break;
                case ".mar":
                    cs = "text/plain";
                    break;
                case ".mbd":
                    cs = "application/mbedlet";
                    break;
                // The dollar sign is part of the label, so it must be present in the input to
                // match.
                case ".mc$":
                    cs = "application/x-magic-cap-package-1.0";
                    break;
                case ".mcd":
                    cs = "application/mcad";
                    break;
                case ".mcf":
                    cs = "text/mcf";
                    break;
                case ".mcp":
                    cs = "application/netmc";
                    break;
                case ".me":
                    cs = "application/x-troff-me";
                    break;
                // ".mid", ".midi" and ".kar" share "audio/midi", while ".rmi" further down maps to
                // "audio/mid".
                case ".mid":
                    cs = "audio/midi";
                    break;
                case ".midi":
                    cs = "audio/midi";
                    break;
                case ".mif":
                    cs = "application/x-mif";
                    break;
                case ".mime":
                    cs = "message/rfc822";
                    break;
                case ".mjf":
                    cs = "audio/x-vnd.audioexplosion.mjuicemediafile";
                    break;
                case ".mjpg":
                    cs = "video/x-motion-jpeg";
                    break;
                case ".mm":
                    cs = "application/base64";
                    break;
                case ".mme":
                    cs = "application/base64";
                    break;
                case ".mod":
                    cs = "audio/mod";
                    break;
                case ".moov":
                    cs = "video/quicktime";
                    break;
                case ".mov":
                    cs = "video/quicktime";
                    break;
                case ".movie":
                    cs = "video/x-sgi-movie";
                    break;
                case ".mp2":
                    cs = "audio/mpeg";
                    break;
                // ".mp2", ".mp3", ".mpa", ".mpga" and ".m2a" all map to "audio/mpeg".
                case ".mp3":
                    cs = "audio/mpeg";
                    break;
                case ".mpa":
                    cs = "audio/mpeg";
                    break;
                case ".mpc":
                    cs = "application/x-project";
                    break;
                case ".mpe":
                    cs = "video/mpeg";
                    break;
                // ".mpe", ".mpeg", ".mpg", ".m1v" and ".m2v" share "video/mpeg". Through the Map
                // methods they are passed through with false.
                case ".mpeg":
                    cs = "video/mpeg";
                    break;
                case ".mpg":
                    cs = "video/mpeg";
                    break;
                case ".mpga":
                    cs = "audio/mpeg";
                    break;
                // Four extensions share this project type.
                case ".mpp":
                    cs = "application/vnd.ms-project";
                    break;
                case ".mpt":
                    cs = "application/vnd.ms-project";
                    break;
                case ".mpv":
                    cs = "application/vnd.ms-project";
                    break;
                case ".mpx":
                    cs = "application/vnd.ms-project";
                    break;
                case ".mrc":
                    cs = "application/marc";
                    break;
                case ".ms":
                    cs = "application/x-troff-ms";
                    break;
                case ".mv":
                    cs = "video/x-sgi-movie";
                    break;
                case ".my":
                    cs = "audio/make";
                    break;
                case ".mzz":
                    cs = "application/x-vnd.audioexplosion.mzz";
                    break;
                case ".nap":
                    cs = "image/naplps";
                    break;
                case ".naplps":
                    cs = "image/naplps";
                    break;
                case ".nc":
                    cs = "application/x-netcdf";
                    break;
                case ".ncm":
                    cs = "application/vnd.nokia.configuration-message";
                    break;
                case ".nif":
                    cs = "image/x-niff";
                    break;
                case ".niff":
                    cs = "image/x-niff";
                    break;
                case ".nix":
                    cs = "application/x-mix-transfer";
                    break;
                case ".nsc":
                    cs = "application/x-conference";
                    break;
                case ".nvd":
                    cs = "application/x-navidoc";
                    break;
                case ".o":
                    cs = "application/octet-stream";
                    break;
                case ".oda":
                    cs = "application/oda";
                    break;
                case ".omc":
                    cs = "application/x-omc";
                    break;
                case ".omcd":
                    cs = "application/x-omcdatamaker";
                    break;
                case ".omcr":
                    cs = "application/x-omcregerator";
                    break;
                // ".p" maps to "text/x-pascal" and ".pas" maps to "text/pascal". Neither is
                // "text/plain", so both return false through the Map methods.
                case ".p":
                    cs = "text/x-pascal";
                    break;
                case ".p10":
                    cs = "application/pkcs10";
                    break;
                case ".p12":
                    cs = "application/pkcs-12";
                    break;
                // The ".p7" extensions split across several PKCS #7 types.
                case ".p7a":
                    cs = "application/x-pkcs7-signature";
                    break;
                case ".p7c":
                    cs = "application/pkcs7-mime";
                    break;
                case ".p7m":
                    cs = "application/pkcs7-mime";
                    break;
                case ".p7r":
                    cs = "application/x-pkcs7-certreqresp";
                    break;
                case ".p7s":
                    cs = "application/pkcs7-signature";
                    break;
                case ".part":
                    cs = "application/pro_eng";
                    break;
                case ".pas":
                    cs = "text/pascal";
                    break;
                case ".pbm":
                    cs = "image/x-portable-bitmap";
                    break;
                case ".pcl":
                    cs = "application/vnd.hp-pcl";
                    break;
                case ".pct":
                    cs = "image/x-pict";
                    break;
                case ".pcx":
                    cs = "image/x-pcx";
                    break;
                case ".pdb":
                    cs = "chemical/x-pdb";
                    break;
                case ".pfunk":
                    cs = "audio/make";
                    break;
                case ".pgm":
                    cs = "image/x-portable-greymap";
                    break;
                case ".pic":
                    cs = "image/pict";
                    break;
                case ".pict":
                    cs = "image/pict";
                    break;
                case ".pkg":
                    cs = "application/x-newton-compatible-pkg";
                    break;
                case ".pko":
                    cs = "application/vnd.ms-pki.pko";
                    break;
                // ".pl" is plain text and returns true through the Map methods.
                case ".pl":
                    cs = "text/plain";
                    break;
                case ".plx":
                    cs = "application/x-pixclscript";
                    break;
                case ".pm":
                    cs = "image/x-xpixmap";
                    break;
                case ".pm4":
                    cs = "application/x-pagemaker";
                    break;
                case ".pm5":
                    cs = "application/x-pagemaker";
                    break;
                // On export, ".png" reaches this entry and returns false with "image/png". On
                // upload the explicit case returns true before this table is consulted.
                case ".png":
                    cs = "image/png";
                    break;
                case ".pnm":
                    cs = "application/x-portable-anymap";
                    break;
                // ".pot", ".ppa", ".ppz" and ".pwz" share the older PowerPoint type with ".ppt"
                // and ".pps".
                case ".pot":
                    cs = "application/vnd.ms-powerpoint";
                    break;
                case ".pov":
                    cs = "model/x-pov";
                    break;
                case ".ppa":
                    cs = "application/vnd.ms-powerpoint";
                    break;
                case ".ppm":
                    cs = "image/x-portable-pixmap";
                    break;
                case ".ppz":
                    cs = "application/vnd.ms-powerpoint";
                    break;
                case ".pre":
                    cs = "application/x-freelance";
                    break;
                case ".prt":
                    cs = "application/pro_eng";
                    break;
                case ".ps":
                    cs = "application/postscript";
                    break;
                case ".psd":
                    cs = "application/octet-stream";
                    break;
                case ".pvu":
                    cs = "paleovu/x-pv";
                    break;
                case ".pwz":
                    cs = "application/vnd.ms-powerpoint";
                    break;
                // ".py" does not map to "text/plain", so unlike ".pl" or ".js" it is passed
                // through by the Map methods with false.
                case ".py":
                    cs = "text/x-script.phyton";
                    break;
                case ".pyc":
                    cs = "applicaiton/x-bytecode.python";
                    break;
                case ".qcp":
                    cs = "audio/vnd.qcelp";
                    break;
                case ".qd3":
                    cs = "x-world/x-3dmf";
                    break;
                case ".qd3d":
                    cs = "x-world/x-3dmf";
                    break;
                case ".qif":
                    cs = "image/x-quicktime";
                    break;
                case ".qt":
                    cs = "video/quicktime";
                    break;
                case ".qtc":
                    cs = "video/x-qtc";
                    break;
                case ".qti":
                    cs = "image/x-quicktime";
                    break;
                case ".qtif":
                    cs = "image/x-quicktime";
                    break;
                case ".ra":
                    cs = "audio/x-pn-realaudio";
                    break;
                case ".ram":
                    cs = "audio/x-pn-realaudio";
                    break;
                case ".ras":
                    cs = "application/x-cmu-raster";
                    break;
                case ".rast":
                    cs = "image/cmu-raster";
                    break;
                // ".reg" is plain text here, so it never falls through to the registry lookup.
                case ".reg":
                    cs = "text/plain";
                    break;
                case ".rexx":
                    cs = "text/x-script.rexx";
                    break;
                case ".rf":
                    cs = "image/vnd.rn-realflash";
                    break;
                case ".rgb":
                    cs = "image/x-rgb";
                    break;
                case ".rm":
                    cs = "application/vnd.rn-realmedia";
                    break;
                case ".rmi":
                    cs = "audio/mid";
                    break;
                case ".rmm":
                    cs = "audio/x-pn-realaudio";
                    break;
                case ".rmp":
                    cs = "audio/x-pn-realaudio";
                    break;
                case ".rng":
                    cs = "application/ringing-tones";
                    break;
                case ".rnx":
                    cs = "application/vnd.rn-realplayer";
                    break;
                case ".roff":
                    cs = "application/x-troff";
                    break;
                case ".rp":
                    cs = "image/vnd.rn-realpix";
                    break;
                case ".rpm":
                    cs = "audio/x-pn-realaudio-plugin";
                    break;
                // ".rt" and ".rtx" share "text/richtext", which is separate from ".rtf" and its
                // "application/rtf".
                case ".rt":
                    cs = "text/richtext";
                    break;
                case ".rtx":
                    cs = "text/richtext";
                    break;
                case ".rv":
                    cs = "video/vnd.rn-realvideo";
                    break;
                // ".s" and ".asm" share one assembly type.
                case ".s":
                    cs = "text/x-asm";
                    break;
                case ".s3m":
                    cs = "audio/s3m";
                    break;
                case ".saveme":
                    cs = "application/octet-stream";
                    break;
                case ".sbk":
                    cs = "application/x-tbook";
                    break;
                case ".scm":
                    cs = "application/x-lotusscreencam";
                    break;
                case ".sdml":
                    cs = "text/plain";
                    break;
                case ".sdp":
                    cs = "application/sdp";
                    break;
                case ".sdr":
                    cs = "application/sounder";
                    break;
                case ".sea":
                    cs = "application/sea";
                    break;
                case ".set":
                    cs = "application/set";
                    break;
                case ".sgm":
                    cs = "text/sgml";
                    break;
                case ".sgml":
                    cs = "text/sgml";
                    break;
                // ".sh" maps to an application type, ".csh" and ".ksh" to their own, and ".tcsh"
                // and ".zsh" to text subtypes. None of them is "text/plain".
                case ".sh":
                    cs = "application/x-sh";
                    break;
                case ".shar":
                    cs = "application/x-shar";
                    break;
                case ".shtml":
                    cs = "text/html";
                    break;
                case ".sid":
                    cs = "audio/x-psid";
                    break;
                case ".sit":
                    cs = "application/x-sit";
                    break;
                // The four ".sk" extensions share one type.
                case ".skd":
                    cs = "application/x-koan";
                    break;
                case ".skm":
                    cs = "application/x-koan";
                    break;
                case ".skp":
                    cs = "application/x-koan";
                    break;
                case ".skt":
                    cs = "application/x-koan";
                    break;
                case ".sl":
                    cs = "application/x-seelogo";
                    break;
                case ".smi":
                    cs = "application/smil";
                    break;
                case ".smil":
                    cs = "application/smil";
                    break;
                case ".snd":
                    cs = "audio/basic";
                    break;
                case ".sol":
                    cs = "application/solids";
                    break;
                case ".spc":
                    cs = "text/x-speech";
                    break;
                case ".spl":
                    cs = "application/futuresplash";
                    break;
                case ".spr":
                    cs = "application/x-sprite";
                    break;
                case ".sprite":
                    cs = "application/x-sprite";
                    break;
                // ".src" and ".wsrc" share one type.
                case ".src":
                    cs = "application/x-wais-source";
                    break;
                case ".ssi":
                    cs = "text/x-server-parsed-html";
                    break;
                case ".ssm":
                    cs = "application/streamingmedia";
                    break;
                case ".sst":
                    cs = "application/vnd.ms-pki.certstore";
                    break;
                case ".step":
                    cs = "application/step";
                    break;
                case ".stl":
                    cs = "application/sla";
                    break;
                case ".stp":
                    cs = "application/step";
                    break;
                case ".sv4cpio":
                    cs = "application/x-sv4cpio";
                    break;
                case ".sv4crc":
                    cs = "application/x-sv4crc";
                    break;
                case ".svf":
                    cs = "image/vnd.dwg";
                    break;
                case ".svr":
                    cs = "application/x-world";
                    break;
                case ".swf":
                    cs = "application/x-shockwave-flash";
                    break;
                case ".t":
                    cs = "application/x-troff";
                    break;
                case ".talk":
                    cs = "text/x-speech";
                    break;
                // ".tar", ".gtar" and ".ustar" each have their own type.
                case ".tar":
                    cs = "application/x-tar";
                    break;
                case ".tbk":
                    cs = "application/toolbook";
                    break;
                case ".tcl":
                    cs = "application/x-tcl";
                    break;
                case ".tcsh":
                    cs = "text/x-script.tcsh";
                    break;
                case ".tex":
                    cs = "application/x-tex";
                    break;
                case ".texi":
                    cs = "application/x-texinfo";
                    break;
                case ".texinfo":
                    cs = "application/x-texinfo";
                    break;
                // ".text" is plain text like ".txt", but it reaches this entry through the default
                // branch of the Map methods rather than an explicit case.
                case ".text":
                    cs = "text/plain";
                    break;
                case ".tgz":
                    cs = "application/x-compressed";
                    break;
                // ".tif" and ".tiff" share the TIFF type.
                case ".tif":
                    cs = "image/tiff";
                    break;
                case ".tiff":
                    cs = "image/tiff";
                    break;
                case ".tr":
                    cs = "application/x-troff";
                    break;
                case ".tsi":
                    cs = "audio/tsp-audio";
                    break;
                case ".tsp":
                    cs = "application/dsptype";
                    break;
                case ".turbot":
                    cs = "image/florian";
                    break;
                case ".uil":
                    cs = "text/x-uil";
                    break;
                // ".uni", ".unis", ".uri" and ".uris" all map to "text/uri-list".
                case ".uni":
                    cs = "text/uri-list";
                    break;
                case ".unis":
                    cs = "text/uri-list";
                    break;
                case ".unv":
                    cs = "application/i-deas";
                    break;
                case ".uri":
                    cs = "text/uri-list";
                    break;
                case ".uris":
                    cs = "text/uri-list";
                    break;
                case ".ustar":
                    cs = "application/x-ustar";
                    break;
                case ".uu":
                    cs = "application/octet-stream";
                    break;
                case ".uue":
                    cs = "text/x-uuencode";
                    break;
                case ".vcd":
                    cs = "application/x-cdlink";
                    break;
                case ".vcs":
                    cs = "text/x-vcalendar";
                    break;
                case ".vda":
                    cs = "application/vda";
                    break;
                case ".vdo":
                    cs = "video/vdo";
                    break;
                case ".vew":
                    cs = "application/groupwise";
                    break;
                case ".viv":
                    cs = "video/vivo";
                    break;
                case ".vivo":
                    cs = "video/vivo";
                    break;
                case ".vmd":
                    cs = "application/vocaltec-media-desc";
                    break;
                case ".vmf":
                    cs = "application/vocaltec-media-file";
                    break;
                case ".voc":
                    cs = "audio/voc";
                    break;
                case ".vos":
                    cs = "video/vosaic";
                    break;
                case ".vox":
                    cs = "audio/voxware";
                    break;
                case ".vqe":
                    cs = "audio/x-twinvq-plugin";
                    break;
                case ".vqf":
                    cs = "audio/x-twinvq";
                    break;
                case ".vql":
                    cs = "audio/x-twinvq-plugin";
                    break;
                case ".vrml":
                    cs = "application/x-vrml";
                    break;
                case ".vrt":
                    cs = "x-world/x-vrt";
                    break;
                // ".vsd", ".vst" and ".vsw" share one type.
                case ".vsd":
                    cs = "application/x-visio";
                    break;
                case ".vst":
                    cs = "application/x-visio";
                    break;
                case ".vsw":
                    cs = "application/x-visio";
                    break;
                case ".w60":
                    cs = "application/wordperfect6.0";
                    break;
                case ".w61":
                    cs = "application/wordperfect6.1";
                    break;
                case ".w6w":
                    cs = "application/msword";
                    break;
                // ".wav" is passed through as "audio/wav" with false by the Map methods.
                case ".wav":
                    cs = "audio/wav";
                    break;
                case ".wb1":
                    cs = "application/x-qpro";
                    break;
                case ".wbmp":
                    cs = "image/vnd.wap.wbmp";
                    break;
                case ".web":
                    cs = "application/vnd.xara";
                    break;
                case ".wiz":
                    cs = "application/msword";
                    break;
                case ".wk1":
                    cs = "application/x-123";
                    break;
                case ".wmf":
                    cs = "windows/metafile";
                    break;
                case ".wml":
                    cs = "text/vnd.wap.wml";
                    break;
                case ".wmlc":
                    cs = "application/vnd.wap.wmlc";
                    break;
                case ".wmls":
                    cs = "text/vnd.wap.wmlscript";
                    break;
                case ".wmlsc":
                    cs = "application/vnd.wap.wmlscriptc";
                    break;
                case ".word":
                    cs = "application/msword";
                    break;
                // Four WordPerfect extensions share one type, while ".w60" and ".w61" have their
                // own.
                case ".wp":
                    cs = "application/wordperfect";
                    break;
                case ".wp5":
                    cs = "application/wordperfect";
                    break;
                case ".wp6":
                    cs = "application/wordperfect";
                    break;
                case ".wpd":
                    cs = "application/wordperfect";
                    break;
                case ".wq1":
                    cs = "application/x-lotus";
                    break;
                case ".wri":
                    cs = "application/mswrite";
                    break;
                case ".wrl":
                    cs = "application/x-world";
                    break;
                case ".wrz":
                    cs = "x-world/x-vrml";
                    break;
                case ".wsc":
                    cs = "text/scriplet";
                    break;
                case ".wsrc":
                    cs = "application/x-wais-source";
                    break;
                case ".wtk":
                    cs = "application/x-wintalk";
                    break;
                case ".xbm":
                    cs = "image/x-xbitmap";
                    break;
                case ".xdr":
                    cs = "video/x-amt-demorun";
                    break;
                case ".xgz":
                    cs = "xgl/drawing";
                    break;
                case ".xif":
                    cs = "image/vnd.xiff";
                    break;
                case ".xl":
                    cs = "application/excel";
                    break;
                case ".xla":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".xlb":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".xlc":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".xld":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".xlk":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".xll":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".xlm":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".xlt":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".xlv":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".xlw":
                    cs = "application/vnd.ms-excel";
                    break;
                case ".xm":
                    cs = "audio/xm";
                    break;
                // XML and XSL files are mapped to plain text here, not to an XML type.
                case ".xml":
                    cs = "text/plain";
                    break;
                // ".xslt" follows the same plain-text rule as ".xml" and ".xsl" and returns true
                // through the Map methods.
                case ".xslt":
                    cs = "text/plain";
                    break;
                case ".xsl":
                    cs = "text/plain";
                    break;
                case ".xmz":
                    cs = "xgl/movie";
                    break;
                case ".xpix":
                    cs = "application/x-vnd.ls-xpix";
                    break;
                case ".xpm":
                    cs = "image/xpm";
                    break;
                // The hyphen is part of the label, so ".x-png" matches only that exact text, and
                // gives the same type as ".png".
                case ".x-png":
                    cs = "image/png";
                    break;
                case ".xsr":
                    cs = "video/x-amt-showrun";
                    break;
                case ".xwd":
                    cs = "image/x-xwd";
                    break;
                case ".xyz":
                    cs = "chemical/x-pdb";
                    break;
                // Input is lowercased before the switch, so ".Z" also matches this label.
                case ".z":
                    cs = "application/x-compressed";
                    break;
                case ".zip":
                    cs = "application/zip";
                    break;
                case ".zoo":
                    cs = "application/octet-stream";
                    break;
                // This is the last table entry. Any extension not matched above, such as ".svg" or
                // ".odp", continues to the registry lookup.
                case ".zsh":
                    cs = "text/x-script.zsh";
                    break;
                // Only extensions missing from the table reach the registry, so a table entry
                // always wins over what the machine has registered.
                default:
                    // Reached only when no label matched. The lowercased text is passed on, and
                    // MimeTypeFromRegistry lowercases it once more.
                    cs = MimeTypeFromRegistry(ext.ToLower());
                    // An unregistered extension, or one whose key has no "Content Type" value,
                    // comes back empty here and falls back to the generic binary type.
                    if (cs.Length == 0)
                    {
                        // All table values are non-empty literals, and this replaces an empty
                        // registry result. MimeType therefore never returns an empty string.
                        cs = "application/octet-stream";
                    }
                    break;
            }

            return cs;
        }

        /// <summary>
        /// Reads the "Content Type" value under HKEY_CLASSES_ROOT\&lt;ext&gt;. It returns an empty
        /// string when the key or the value is missing, and callers rely on that empty result
        /// rather than on null.
        /// </summary>
        public static String MimeTypeFromRegistry(String ext)
        {
            // Starts empty and is replaced only when a value is found. That empty string is the
            // "not found" signal MimeType checks with Length == 0.
            String result = "";
            Microsoft.Win32.RegistryKey key;
            object value;

            // The extension is lowercased again, so this can be called directly with any casing,
            // for example ".PNG" opens ".png".
            key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext.ToLower());
            if (key != null)
            {
                // Any value type is accepted and turned into text with ToString, so a non-string
                // registry value still yields some string.
                value = key.GetValue("Content Type");
                if (value != null)
                    result = value.ToString();
                // Closing releases the key handle. It is needed only when the open succeeded,
                // which is why it sits inside the null check.
                key.Close();
            }

            // Example: if ".foo" is registered with a Content Type of "application/x-foo", that
            // string is returned. If the key is absent, the empty string is returned and MimeType
            // turns it into "application/octet-stream".
            return result;
        }
    }
}
