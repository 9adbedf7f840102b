/*
 * Looks up one directory account by its logon name over LDAP and returns a new Uzivatel holding
 * that account's department and mail attributes, or null when the search finds nothing; only
 * oddeleni and email are set on the result.
 */
using System.Collections.Generic;
using System.DirectoryServices;

namespace SluzbyAplikaci.ImportOpravneniTalberel.Models
{
    class ActiveDirectory
    {
        public static Uzivatel VyhledejMailPodleNT(string userName)
        {
            Uzivatel uz = new Uzivatel();
            string prom = "directory.corp.example";
            DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://" + prom);
            DirectorySearcher search = new DirectorySearcher(directoryEntry);
            // Filter metacharacters in the name are escaped as in RFC 4515.
            string filtr = "sAMAccountName= " + userName.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
            search.Filter = filtr;

            // Only these two attributes are requested, so the result entries carry nothing else.
            search.PropertiesToLoad.AddRange(new string[] { "Department", "mail" });
            using (directoryEntry)
            using (search)
            using (SearchResultCollection results = search.FindAll())
            {
                //overeni nalezeni k AD
                if (results.Count > 0)
                {
                    //projde vsechny vysledky
                    foreach (SearchResult oSearchResult in results)
                    {
                        // When several entries match, each one overwrites the fields in turn, so
                        // the last result wins; a missing or empty attribute leaves its field
                        // null.
                        if (oSearchResult.Properties["Department"] != null && oSearchResult.Properties["Department"].Count > 0)
                            uz.oddeleni = oSearchResult.Properties["Department"][0].ToString();

                        if (oSearchResult.Properties["mail"] != null && oSearchResult.Properties["mail"].Count > 0)
                            uz.email = oSearchResult.Properties["mail"][0].ToString();
                        
                    }
                }
                else
                {
                    // Null means no account matched, which differs from a found account whose two
                    // attributes were both absent.
                    return null;
                }
            }

            return uz;
        }
    }
}
