/*
 * Adds and removes the tests' own accounts in an LDAP directory by piping LDIF change records to
 * ldapmodify, starting one process for each record. Pridat clears any earlier entry for the
 * account before it adds the new one.
 */
using System.Diagnostics;

namespace SluzbyAplikaci.Tests
{
    /// <summary>
    /// Writes the tests' own accounts into the directory stand-in (slapd, see stubs/start) with
    /// OpenLDAP's ldapmodify.
    /// </summary>
    static class Adresar
    {
        private const string Zaklad = "dc=corp,dc=example";

        private static void Ldapmodify(string ldif)
        {
            // The -c option lets ldapmodify go on past a record that fails, such as the delete of
            // an entry that is not there.
            ProcessStartInfo info = new ProcessStartInfo("ldapmodify", "-c -x -H ldap://127.0.0.1:389 -D cn=admin," + Zaklad + " -w heslo")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process p = Process.Start(info))
            {
                p.StandardInput.Write(ldif);
                p.StandardInput.Close();
                // The output is read only to be dropped, so whether ldapmodify succeeded is never
                // checked.
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
        }

        public static void Smazat(params string[] ntUsers)
        {
            foreach (string ntUser in ntUsers)
                Ldapmodify("dn: uid=" + ntUser + "," + Zaklad + "\nchangetype: delete\n\n");
        }

        public static void Pridat(string ntUser, string mail, string oddeleni)
        {
            // Deleting first lets the add succeed when an entry from an earlier run is still
            // there; if there is nothing to delete, that delete fails without being noticed.
            Smazat(ntUser);
            Ldapmodify("dn: uid=" + ntUser + "," + Zaklad + "\nchangetype: add\nobjectClass: inetOrgPerson\nobjectClass: adUcet\n" +
                "uid: " + ntUser + "\ncn: " + ntUser + "\nsn: " + ntUser + "\nsAMAccountName: " + ntUser + "\nmail: " + mail + "\ndepartment: " + oddeleni + "\n\n");
        }
    }
}
