/*
 * Resolves a search database name to a file. Setting ID first asks ResourceFileLocation, which
 * accepts an existing rooted path or looks the name up in the SearchResourceDirectory setting,
 * trying .fasta, .fas and .peff in turn when no valid extension is given. When a file is found, ID
 * becomes its full path. Otherwise ID keeps the given name, with .fasta added unless
 * IsValidExtension accepts its extension, and OriginalFileName points into the resource directory.
 */
using System;
using System.IO;
using System.Configuration;

namespace ABI.ProteinPilot.WorkflowEngine
{
    [Serializable()]
    public class SearchResource
    {
        /// <summary>
        /// _id stays empty only for an object built by the private constructor; ToString returns
        /// it.
        /// </summary>
        private string _id = "";

        private SearchResource()
        {
            
        }

        public override string ToString()
        {
            return _id;
        }

        public SearchResource(string res_id)
        {
            ID = res_id;
        }

        public string ID { get { return _id; } 
            set 
            {
                string res_id = value;
                string fullpath;
                string parsedFileName = ResourceFileLocation(res_id, out fullpath);
                // A non-empty name means a file was found: ID becomes its absolute path and
                // OriginalFileName the name as resolved, so "db" found as db.fas gives "db.fas".
                if (parsedFileName.Length > 0)
                {
                    _id = fullpath;
                    this.OriginalFileName = parsedFileName;
                    return;
                }

                // This fallback is reached only when nothing was found. For a non-rooted name,
                // ResourceFileLocation throws ArgumentException when the directory holds no
                // database at all, so this point is reached only for a missing rooted path or for
                // a name absent from a directory that holds other databases.
                string resourcePath = ConfigurationManager.AppSettings["SearchResourceDirectory"];

                string extension = Path.GetExtension(value);
                if (extension != null && SearchResource.IsValidExtension(extension))
                {
                    _id = value;
                }
                else
                {
                    // For example, "human" becomes "human.fasta", and "db.v2" becomes
                    // "db.v2.fasta" because ".v2" is not a valid extension.
                    _id = value + ".fasta";
                }
                // Path.Combine returns _id unchanged when _id is rooted, so a missing absolute
                // path is kept as given.
                this.OriginalFileName = Path.Combine(resourcePath, _id);
            } 
        }
        public string OriginalFileName { get; set; }

        public static bool IsValidExtension(string extension)
        {
            bool fasta = false;
            // The comparison ignores case, so ".FASTA" is accepted.
            string lower = extension.ToLowerInvariant();
            if (lower == ".fasta" || lower == ".fas" || lower == ".peff")
            {
                fasta = true;
            }
            return fasta;
        }

        /// <summary>
        /// Returns the database file's absolute path, or an empty string when no file matches;
        /// resourceFileName receives the name as matched, including any extension that had to be
        /// added.
        /// </summary>
        public static string ResourceFileLocation(String database, out string resourceFileName)
        {

            string absPath = "";
            resourceFileName = "";

            FileInfo fi;
            if (Path.IsPathRooted(database))
            {
                fi = new FileInfo(database);
                if (fi.Exists)
                {
                    absPath = database;
                    resourceFileName = database;
                }
            }
            else
            {
                // check in fasta resource directory
                string resourcePath = ConfigurationManager.AppSettings["SearchResourceDirectory"];

                DirectoryInfo fd = new DirectoryInfo(resourcePath);
                // The sum is only tested against zero; the actual number of files is not used.
                int cnt = fd.GetFiles("*.fas").Length;
                cnt += fd.GetFiles("*.fasta").Length;
                cnt += fd.GetFiles("*.peff").Length;
                if (cnt == 0)
                {
                    throw new ArgumentException("No search database can be found.");
                }
                else
                {
                    string fullPath = Path.Combine(resourcePath, database);
                    fi = new FileInfo(fullPath);
                    if (fi.Exists)
                    {
                        absPath = fi.ToString();
                        resourceFileName = database;
                    }
                    else
                    {
                        string extension = Path.GetExtension(database);
                        // A name that already has a valid extension but is missing is not retried
                        // with the other extensions, so fi still points at the missing file and
                        // the result is empty.
                        if (extension == string.Empty || !SearchResource.IsValidExtension(extension))
                        {
                            // if no extension is provided by the user, we check fasta first, then fas and finally peff
                            extension = ".fasta";
                            fi = new FileInfo(fullPath + extension);
                            if (!fi.Exists)
                            {
                                extension = ".fas";
                                fi = new FileInfo(fullPath + extension);
                            }
                            if (!fi.Exists)
                            {
                                extension = ".peff";
                                fi = new FileInfo(fullPath + extension);
                            }
                        }
                        if (fi.Exists)
                        {
                            absPath = fi.ToString();
                            // For example, "db" found as db.fasta returns the full path and sets
                            // resourceFileName to "db.fasta".
                            resourceFileName = database + extension;
                        }
                    }
                }
            }
            return absPath;
        }
    }
}
