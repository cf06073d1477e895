/*
 * Checks Restorer against a throwaway roaming folder that the constructor builds afresh for each
 * test. The folder holds settings naming the account user, an account file with two groups and one
 * contact, and a backup folder with an encrypted backup in a subfolder plus plain entry files. The
 * tests cover which backups become grid rows and which start ticked, and that a restore writes
 * every field into the account file. They also check that focusing a form clears TopMost even when
 * sign-in fails, and that a bad event date or a missing backup folder makes the Restorer
 * constructor throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using IxleVio;
using Xunit;

namespace IxleVio.Tests
{
    /// <summary>
    /// Runs Restorer over a temporary roaming folder (XDG_CONFIG_HOME under Mono) holding the
    /// settings, the stand-in account file and the backups; the tests run one at a time.
    /// </summary>
    public class RestorerTests : IDisposable
    {
        private static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        private static readonly XNamespace GContact = "http://schemas.google.com/contact/2008";
        /// <summary>
        /// Format template for a plain backup: {0} is the body, and the namespace declarations let
        /// bodies use the gd and gContact prefixes.
        /// </summary>
        private const string Entry = "<entry xmlns=\"http://www.w3.org/2005/Atom\" xmlns:gd=\"http://schemas.google.com/g/2005\" xmlns:gContact=\"http://schemas.google.com/contact/2008\">{0}</entry>";

        /// <summary>
        /// A random folder name gives each test instance its own root, and Dispose deletes it with
        /// everything under it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _backups;
        private readonly string _account;
        private readonly Form _form = new Form();

        public RestorerTests()
        {
            // Set before anything resolves the roaming folder, so the settings, account and backup
            // paths below all point under _root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
            _backups = Path.Combine(_root, "AldeMex", "Contacts");
            _account = Path.Combine(_root, "ContactsAccounts", "ann@example.com.xml");
            // Creating the nested folder also creates the backup folder itself. The first test
            // expects the encrypted backup placed in this subfolder to appear as a row.
            Directory.CreateDirectory(Path.Combine(_backups, "old"));
            Directory.CreateDirectory(Path.GetDirectoryName(_account));
            File.WriteAllText(Path.Combine(_root, "AldeMex", "Settings.ini"), "GoogleUser=ann@example.com\nGooglePasswd=pw\nUseSsl=true\n");
            // Two group entries, whose ids memberships are matched against, and one entry without
            // a category, which the stub reads as a contact already in the account.
            File.WriteAllText(_account, "<feed xmlns=\"http://www.w3.org/2005/Atom\" xmlns:gd=\"http://schemas.google.com/g/2005\">"
                + Group("friends") + Group("family") + "<entry><title>Bob Stone</title></entry></feed>");
            // Copies a prepared encrypted backup from the data folder in the test output
            // directory.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "dave.xmlx"), Path.Combine(_backups, "old", "dave.xmlx"));
            Backup("carol.xml", "<title>Carol King</title><gd:email address=\"carol@example.com\" rel=\"work\" />");
            Backup("bob.xml", "<title>Bob Stone</title>");
            Backup("eve.xml", "<gd:email address=\"eve@example.com\" rel=\"home\" />");
            // This backup has no title or name, and the first test expects it to give no row.
            Backup("blank.xml", "<gd:email address=\"x@example.com\" /><content>no title, name or email</content>");
        }

        public void Dispose()
        {
            _form.Dispose();
            Directory.Delete(_root, true);
        }

        private static string Group(string id)
        {
            // The contact-group category term is what the stub uses to tell groups from contacts;
            // the id and title are both set to the given word.
            return "<entry><category term=\"http://schemas.google.com/contact/2008#group\" /><id>" + id + "</id><title>" + id + "</title></entry>";
        }

        private void Backup(string name, string body)
        {
            File.WriteAllText(Path.Combine(_backups, name), string.Format(Entry, body));
        }

        [Fact]
        public void LoadShowsOneRowPerTitledBackupTickedWhenNew()
        {
            Restorer restorer = new Restorer(_form);

            // Rows are keyed by their label. A titled backup shows its title and one with only an
            // e-mail shows the address; four rows are expected from five plain or encrypted
            // backups.
            Dictionary<string, bool> rows = restorer.GridContacts.ToDictionary(r => r.ContactColumn, r => r.CbColumn);
            // A row starts ticked only when the account has no contact with that label, so the
            // backup whose title matches the existing account contact starts unticked.
            Assert.Equal(new Dictionary<string, bool> { { "Dave Moss", true }, { "Carol King", true }, { "Bob Stone", false }, { "eve@example.com", true } }, rows);
            Assert.EndsWith(".xmlx", restorer.GridContacts.Single(r => r.ContactColumn == "Dave Moss").Path);

            // Holds one backup open for writing while allowing reads, and still expects four rows,
            // so loading must cope with a file that is open elsewhere with read sharing.
            using (new FileStream(Path.Combine(_backups, "carol.xml"), FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                Assert.Equal(4, new Restorer(_form).GridContacts.Count);
            }
        }

        [Fact]
        public void RestorePutsTheContactWithItsFieldsIntoTheAccount()
        {
            Restorer restorer = new Restorer(_form);
            // Restores the encrypted backup, so this also exercises decrypting and parsing the
            // .xmlx format.
            restorer.RestoreContact(restorer.GridContacts.Single(r => r.ContactColumn == "Dave Moss").Path);

            XElement dave = XDocument.Load(_account).Root.Elements().Single(e => (string)e.Element(Gd + "name")?.Element(Gd + "fullName") == "Dave Moss");
            Assert.Equal("Davy", (string)dave.Element(GContact + "nickname"));
            Assert.Equal("1970-02-03", (string)dave.Element(GContact + "birthday").Attribute("when"));
            XElement org = dave.Elements(Gd + "organization").Single();
            Assert.Equal(new[] { "Moss Ltd", "Owner" }, new[] { (string)org.Element(Gd + "orgName"), (string)org.Element(Gd + "orgTitle") });
            Assert.Equal("dave@example.com", (string)dave.Elements(Gd + "email").Single().Attribute("address"));
            Assert.Equal("jabber", (string)dave.Element(Gd + "im").Attribute("protocol"));
            Assert.Equal("555 0101", (string)dave.Elements(Gd + "phoneNumber").Single());
            Assert.Equal("1 Mill Lane", dave.Element(Gd + "structuredPostalAddress").Value);
            Assert.Equal("2001-05-04", (string)dave.Element(GContact + "event").Element(Gd + "when").Attribute("startTime"));
            Assert.Equal("Ann", (string)dave.Element(GContact + "relation"));
            Assert.Equal("cat", (string)dave.Element(GContact + "userDefinedField").Attribute("value"));
            Assert.Equal("http://dave.example.com", (string)dave.Element(GContact + "website").Attribute("href"));
            // The backup's group membership must come out as the account group's id.
            Assert.Equal(new[] { "friends" }, dave.Elements(GContact + "groupMembershipInfo").Select(g => (string)g.Attribute("href")));

            // After the restore, a fresh Restorer finds that label in the account and leaves its
            // row unticked.
            Assert.False(new Restorer(_form).GridContacts.Single(r => r.ContactColumn == "Dave Moss").CbColumn);
            // A path that was not among the loaded rows gives KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => restorer.RestoreContact(Path.Combine(_backups, "none.xml")));
        }

        [Fact]
        public void FocusLeavesTheFormNotTopMostEvenWhenSignInFails()
        {
            _form.TopMost = true;
            Restorer.FocusCurrentWindow(_form);
            Assert.False(_form.TopMost);

            // An empty GoogleUser makes sign-in throw InvalidOperationException, and TopMost must
            // still come back false.
            File.WriteAllText(Path.Combine(_root, "AldeMex", "Settings.ini"), "GoogleUser=\n");
            _form.TopMost = true;
            Assert.Throws<InvalidOperationException>(() => new Restorer(_form));
            Assert.False(_form.TopMost);
        }

        [Fact]
        public void LoadFailsOnABadEventDateOrNoBackupFolder()
        {
            // An event date in a format the loader cannot parse fails the whole load with
            // FormatException, rather than that one backup being skipped.
            Backup("bad.xml", "<title>Bad</title><gContact:event rel=\"other\"><gd:when startTime=\"04.05.2001\" /></gContact:event>");
            Assert.Throws<FormatException>(() => new Restorer(_form));

            // With no backup folder, the constructor throws DirectoryNotFoundException instead of
            // giving an empty list.
            Directory.Delete(_backups, true);
            Assert.Throws<DirectoryNotFoundException>(() => new Restorer(_form));
        }
    }
}
