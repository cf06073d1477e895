/*
 * Loads local contact backups and restores chosen ones into the signed-in Google Contacts account.
 * The constructor fixes the order of work. It loads settings, builds an authorized
 * ContactsRequest, reads the account's current contacts into a list of titles and a feed, and
 * loads groups. Then it walks the backup folder, parses every .xml or .xmlx file into a Contact,
 * and fills GridContacts. Each file becomes a Contact by passing its top-level child elements to
 * field helpers chosen by element name. Two dictionaries map contacts to file paths and back, so a
 * grid row carries only a path and RestoreContact looks the contact up and inserts it into the
 * saved feed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using AldeMexLib;
using AldeMexLib.Contacs;
using AldeMexLib.Google.Service;
using Google.Apis.Services;
using Google.Contacts;
using Google.GData.Client;
using Google.GData.Extensions;
using Google.GData.Contacts;
using AldeMexLib.Utils;

namespace IxleVio
{
    /// <summary>
    /// Holds all state for one restore session; everything is loaded in the constructor, so a new
    /// instance re-reads both the account and the backup files.
    /// </summary>
    public class Restorer
    {
        private readonly Form _parentForm;
        private readonly Settings _settings;
        private List<Google.Contacts.Contact> _contacts;
        /// <summary>
        /// Maps each parsed contact to its source file path; SetGridData iterates it to build the
        /// rows.
        /// </summary>
        private Dictionary<Google.Contacts.Contact, string> _contactsDictByCon;
        /// <summary>
        /// Reverse map from file path to parsed contact, read by RestoreContact; keys are distinct
        /// because FindFiles never returns a path twice.
        /// </summary>
        private Dictionary<string, Google.Contacts.Contact> _contactsDictByPath;
        /// <summary>
        /// Distinct display titles of contacts already in the account; a backup whose title appears
        /// here starts unticked.
        /// </summary>
        private List<string> _prevContacts;
        /// <summary>
        /// Feed rebuilt from the account's AtomFeed in GetPrevContacts; every insert in
        /// RestoreContact targets it.
        /// </summary>
        private Feed<Google.Contacts.Contact> _feed;
        /// <summary>
        /// Static because the static parsing helpers read it in AddContactGroup; it must be set
        /// before GetAllContacts runs, and each new Restorer replaces it for all instances.
        /// </summary>
        private static GroupsEngine _groups;
        private ContactsRequest _contReq;
        /// <summary>
        /// Rows for the selection grid, one per backup contact that has a usable title.
        /// </summary>
        public List<GridContact> GridContacts = new List<GridContact>();

        public Restorer(Form parentForm)
        {
            _parentForm = parentForm;

            _settings = new Settings(false);

            InitService();

            // Needs _contReq from InitService, and fills _prevContacts, which SetGridData reads
            // later.
            GetPrevContacts(_contReq);

            // Must run before GetAllContacts, because AddContactGroup drops memberships whose href
            // is not in _groups.GroupsIds.
            _groups = new GroupsEngine(_contReq, _settings);

            _contacts = GetAllContacts(out _contactsDictByCon, out _contactsDictByPath);

            SetGridData();
        }

        internal void InitService()
        {
            BaseClientService.Initializer serviceInitializer;
            // Any exception from authorization or request creation reaches the constructor, but
            // the finally block still refocuses the parent form.
            try
            {
                serviceInitializer = GoogleAuthHelper.CreateServiceInitiator(_settings, false, false, System.Threading.CancellationToken.None, null, null, _parentForm);
                _contReq = ContactsEngine.CreateContactRequest(_settings, serviceInitializer);
            }
            finally
            {
                FocusCurrentWindow(_parentForm);
            }
        }

        /// <summary>
        /// It's the only way to put window on top :-(
        /// </summary>
        public static void FocusCurrentWindow(Form form)
        {
            // Setting TopMost and clearing it at once lifts the form above other windows without
            // leaving it pinned there; Activate then gives it input focus.
            form.TopMost = true;
            form.TopMost = false;
            form.Activate();
        }

        private static List<Google.Contacts.Contact> GetAllContacts(out Dictionary<Google.Contacts.Contact, string> contactsDict, out Dictionary<string, Google.Contacts.Contact> contactsDictByPath)
        {

            // Searches the Contacts folder under the roaming application-data folder and all its
            // subfolders; Directory.GetDirectories throws if that folder does not exist.
            Dictionary<string, bool> files = FindFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AldeMex\\Contacts"));

            return GetContactsFromFiles(files, out contactsDict, out contactsDictByPath);
        }

        private static List<Google.Contacts.Contact> GetContactsFromFiles(Dictionary<string, bool> files, out Dictionary<Google.Contacts.Contact, string> contactsDict, out Dictionary<string, Google.Contacts.Contact> contactsDictByPath)
        {
            List<Google.Contacts.Contact> outVal = new List<Google.Contacts.Contact>();

            contactsDict = new Dictionary<Google.Contacts.Contact, string>();
            contactsDictByPath = new Dictionary<string, Google.Contacts.Contact>();

            // One contact per file; a file that cannot be opened, decrypted or parsed throws and
            // aborts the whole load.
            foreach (KeyValuePair<string, bool> file in files)
            {
                Google.Contacts.Contact cont = GetContactFromFile(file.Key, file.Value);
                outVal.Add(cont);
                contactsDict.Add(cont, file.Key);
                contactsDictByPath.Add(file.Key, cont);
            }

            return outVal;
        }

        private static Google.Contacts.Contact GetContactFromFile(string filePath, bool isFileEncrypted)
        {

            // With XmlResolver null, external resources named by the file are not fetched, while
            // an inline DTD is still parsed.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                XmlResolver = null,
                DtdProcessing = DtdProcessing.Parse
            };
            XmlDocument doc = new XmlDocument();
            using (FileStream input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // .xmlx files are decrypted into memory and then gunzipped; .xml files are read
                // straight from disk.
                if (isFileEncrypted)
                {
                    MemoryStream decrypted = new MemoryStream();
                    RijndaelReHelper.Decrypt(input, decrypted);

                    // Rewinds the buffer so GZipStream reads from the first byte written into it.
                    decrypted.Position = 0;
                    using (GZipStream gzs = new GZipStream(decrypted, CompressionMode.Decompress))
                    {
                        XmlReader reader = XmlReader.Create(gzs, settings);
                        doc.Load(reader);
                    }
                }
                else
                {
                    XmlReader reader = XmlReader.Create(input, settings);
                    doc.Load(reader);
                }
            }

            Google.Contacts.Contact contact = new Google.Contacts.Contact();

            // Only children of top-level elements are read: for a root element entry holding a
            // title child, node1 is entry and title goes to AddXmlNode; anything deeper is left to
            // the helpers.
            foreach (XmlNode node1 in doc.ChildNodes)
            {
                if (node1 is XmlElement && node1.ChildNodes != null)
                {
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        AddXmlNode(contact, node2);
                    }
                }
            }

            return contact;

        }

        /// <summary>
        /// Matches the prefixed name exactly as written in the file, such as gd:email; unmatched
        /// elements are skipped silently.
        /// </summary>
        private static void AddXmlNode(Google.Contacts.Contact contact, XmlNode node)
        {
            if (node == null)
            {
                return;
            }

            switch (node.Name)
            {
                case "title":
                    // Title and content are plain assignments, so if an element repeats, the last
                    // one in the file wins.
                    contact.Title = node.InnerText;
                    break;
                case "content":
                    contact.Content = node.InnerText;
                    break;
                case "gd:name":
                    AddContactName(contact, node);
                    break;
                case "gContact:nickname":
                    contact.ContactEntry.Nickname = node.InnerText;
                    break;
                case "gContact:birthday":
                    // The when attribute is copied as raw text without parsing; if it is absent,
                    // Birthday becomes null.
                    contact.ContactEntry.Birthday = GetAttr(node, "when");
                    break;
                case "gd:organization":
                    AddContactOrganization(contact, node);
                    break;
                case "gd:email":
                    AddContactEmail(contact, node);
                    break;
                case "gd:im":
                    AddContactIm(contact, node);
                    break;
                case "gd:phoneNumber":
                    AddContactPhone(contact, node);
                    break;
                case "gd:structuredPostalAddress":
                    AddContactPostAddr(contact, node);
                    break;
                case "gContact:event":
                    AddContactEvent(contact, node);
                    break;
                case "gContact:relation":
                    AddContactRelation(contact, node);
                    break;
                case "gContact:userDefinedField":
                    AddContactUserField(contact, node);
                    break;
                case "gContact:website":
                    AddContactWebSite(contact, node);
                    break;
                case "gContact:groupMembershipInfo":
                    AddContactGroup(contact, node);
                    break;
            }
        }

        /// <summary>
        /// Each recognised child overwrites that part of contact.Name; other name parts are
        /// ignored.
        /// </summary>
        private static void AddContactName(Google.Contacts.Contact contact, XmlNode node)
        {
            if (node == null)
            {
                return;
            }
            foreach (XmlNode node2 in node.ChildNodes)
            {
                switch (node2.Name)
                {
                    case "gd:fullName":
                        contact.Name.FullName = node2.InnerText;
                        break;
                    case "gd:givenName":
                        contact.Name.GivenName = node2.InnerText;
                        break;
                    case "gd:familyName":
                        contact.Name.FamilyName = node2.InnerText;
                        break;
                }
            }
        }

        /// <summary>
        /// Organizations are merged by rel: a second gd:organization with the same rel updates the
        /// existing entry instead of adding another, and one without rel is dropped.
        /// </summary>
        private static void AddContactOrganization(Google.Contacts.Contact contact, XmlNode node)
        {
            string rel = null;

            foreach (XmlNode node1 in node.Attributes)
            {
                if (node1.Name == "rel")
                {
                    rel = node1.Value;
                }
            }

            if (string.IsNullOrEmpty(rel))
            {
                return;
            }

            Organization org = null;

            foreach (Organization org2 in contact.Organizations)
            {
                if (org2.Rel == rel)
                {
                    org = org2;
                    break;
                }
            }
            if (org == null)
            {
                org = new Organization { Rel = rel };
                contact.Organizations.Add(org);
            }

            // Later orgName or orgTitle values overwrite earlier ones in the same organization.
            foreach (XmlNode node1 in node.ChildNodes)
            {
                switch (node1.Name)
                {
                    case "gd:orgName":
                        org.Name = node1.InnerText;
                        break;
                    case "gd:orgTitle":
                        org.Title = node1.InnerText;
                        break;
                }
            }

        }

        /// <summary>
        /// Needs both address and rel; primary is true only for the exact lowercase text true, so
        /// True or 1 read as false.
        /// </summary>
        private static void AddContactEmail(Google.Contacts.Contact contact, XmlNode node)
        {
            string address = null;
            bool primary = false;
            string rel = null;
            foreach (XmlNode node1 in node.Attributes)
            {
                switch (node1.Name)
                {
                    case "address":
                        address = node1.Value;
                        break;
                    case "primary":
                        primary = node1.Value == "true";
                        break;
                    case "rel":
                        rel = node1.Value;
                        break;
                }
            }

            if (string.IsNullOrEmpty(address) || string.IsNullOrEmpty(rel))
            {
                return;
            }

            contact.Emails.Add(new EMail(address, rel) { Primary = primary });
        }

        /// <summary>
        /// All three attributes are required; an IM address missing any of them is skipped.
        /// </summary>
        private static void AddContactIm(Google.Contacts.Contact contact, XmlNode node)
        {
            string address = null;
            string protocol = null;
            string rel = null;
            foreach (XmlNode node1 in node.Attributes)
            {
                switch (node1.Name)
                {
                    case "address":
                        address = node1.Value;
                        break;
                    case "protocol":
                        protocol = node1.Value;
                        break;
                    case "rel":
                        rel = node1.Value;
                        break;
                }
            }

            if (String.IsNullOrEmpty(address) || String.IsNullOrEmpty(protocol) || String.IsNullOrEmpty(rel))
            {
                return;
            }

            contact.IMs.Add(new IMAddress(address) { Protocol = protocol, Rel = rel });
        }

        /// <summary>
        /// The number comes from the element's text, not an attribute; both it and rel must be
        /// non-empty.
        /// </summary>
        private static void AddContactPhone(Google.Contacts.Contact contact, XmlNode node)
        {
            string rel = GetAttr(node, "rel");

            string num = node.InnerText;

            if (string.IsNullOrEmpty(rel) || string.IsNullOrEmpty(num))
            {
                return;
            }

            contact.Phonenumbers.Add(new PhoneNumber(num) { Rel = rel });
        }

        /// <summary>
        /// Only gd:formattedAddress is kept, the last one winning if several appear; structured
        /// parts such as street or city are not read.
        /// </summary>
        private static void AddContactPostAddr(Google.Contacts.Contact contact, XmlNode node)
        {
            string rel = GetAttr(node, "rel");

            string addr = null;

            foreach (XmlNode node1 in node.ChildNodes)
            {
                if (node1.Name == "gd:formattedAddress")
                {
                    addr = node1.InnerText;
                }
            }

            if (string.IsNullOrEmpty(rel) || string.IsNullOrEmpty(addr))
            {
                return;
            }

            contact.PostalAddresses.Add(new StructuredPostalAddress { Rel = rel, FormattedAddress = addr });
        }

        /// <summary>
        /// The date comes from the startTime attribute of a gd:when child and must be exactly
        /// yyyy-MM-dd; any other format, or a missing attribute, makes ParseExact throw and aborts
        /// loading.
        /// </summary>
        private static void AddContactEvent(Google.Contacts.Contact contact, XmlNode node)
        {
            string rel = GetAttr(node, "rel");

            DateTime when = DateTime.MinValue;

            foreach (XmlNode node1 in node.ChildNodes)
            {
                if (node1.Name == "gd:when")
                {
                    when = DateTime.ParseExact(GetAttr(node1, "startTime"), "yyyy-MM-dd", null, DateTimeStyles.AdjustToUniversal);
                }
            }

            // MinValue stands for no date found, so an event without gd:when is skipped.
            if (string.IsNullOrEmpty(rel) || when == DateTime.MinValue)
            {
                return;
            }

            // The end is left at MinValue and the third argument true marks the event as all-day.
            contact.ContactEntry.Events.Add(new Event { Relation = rel, When = new When(when, DateTime.MinValue, true) });
        }

        private static void AddContactRelation(Google.Contacts.Contact contact, XmlNode node)
        {
            string rel = GetAttr(node, "rel");

            string val = node.InnerText;

            if (string.IsNullOrEmpty(rel) || string.IsNullOrEmpty(val))
            {
                return;
            }

            contact.ContactEntry.Relations.Add(new Relation { Rel = rel, Value = val });
        }

        private static void AddContactUserField(Google.Contacts.Contact contact, XmlNode node)
        {
            string key = GetAttr(node, "key");

            string value = GetAttr(node, "value");

            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
            {
                return;
            }

            // UserDefinedField takes the value before the key, the reverse of the order they were
            // read.
            contact.ContactEntry.UserDefinedFields.Add(new UserDefinedField(value, key));

        }

        private static void AddContactWebSite(Google.Contacts.Contact contact, XmlNode node)
        {
            string rel = GetAttr(node, "rel");

            string href = GetAttr(node, "href");

            if (string.IsNullOrEmpty(rel) || string.IsNullOrEmpty(href))
            {
                return;
            }

            contact.ContactEntry.Websites.Add(new Website { Rel = rel, Href = href });
        }

        private static void AddContactGroup(Google.Contacts.Contact contact, XmlNode node)
        {
            string del = GetAttr(node, "deleted");

            string href = GetAttr(node, "href");

            // Skips memberships marked deleted (compared case-insensitively), memberships with no
            // href, and groups absent from the account's groups as loaded by _groups; then skips
            // an href the contact already has.
            if ((del != null && del.ToLower() == "true") || string.IsNullOrEmpty(href) || !_groups.GroupsIds.ContainsKey(href))
            {
                return;
            }

            foreach (GroupMembership membership in contact.GroupMembership)
            {
                if (membership.HRef == href)
                {
                    return;
                }
            }

            contact.GroupMembership.Add(new GroupMembership { HRef = href });
        }
        /// <summary>
        /// Fills subfolders first, then this folder's own files; each value is true for encrypted
        /// .xmlx files and false for plain .xml.
        /// </summary>
        private static Dictionary<string, bool> FindFiles(string path)
        {
            Dictionary<string, bool> dict = new Dictionary<string, bool>();

            string[] dirs = Directory.GetDirectories(path);

            foreach (string dir in dirs)
            {
                // GetDirectories returns full paths, so Path.Combine gives dir back unchanged.
                Dictionary<string, bool> dict2 = FindFiles(Path.Combine(path, dir));
                foreach (KeyValuePair<string, bool> keyValue in dict2)
                {
                    if (!dict.ContainsKey(keyValue.Key))
                    {
                        dict.Add(keyValue.Key, keyValue.Value);
                    }
                }

            }

            // Order matters: with a three-letter extension pattern, GetFiles also matches longer
            // extensions, so *.xml returns .xmlx files too; listing .xmlx first and skipping known
            // paths keeps them flagged as encrypted.
            Dictionary<string, bool> fileTypes = new Dictionary<string, bool> { { ".xmlx", true }, { ".xml", false } };
            foreach (KeyValuePair<string, bool> fileType in fileTypes)
            {
                string[] files = Directory.GetFiles(path, "*" + fileType.Key);
                foreach (string file in files)
                {
                    if (!dict.ContainsKey(file))
                    {
                        dict.Add(file, fileType.Value);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Returns the value of the first attribute whose qualified name equals the given name, or
        /// null.
        /// </summary>
        private static string GetAttr(XmlNode node, string name)
        {
            foreach (XmlNode node1 in node.Attributes)
            {
                if (node1.Name == name)
                {
                    return node1.Value;
                }
            }
            return null;
        }

        private static ContactsRequest CreateContactRequest(Settings settings, ContactsService service)
        {
            RequestSettings requestSettings = new RequestSettings("AldeMex", settings.GoogleUser, settings.GooglePasswd)
            {
                AutoPaging = true,
                UseSSL = settings.UseSsl
            };

            return new ContactsRequest(requestSettings) { Service = service };

        }

        private void SetGridData()
        {

            foreach (KeyValuePair<Google.Contacts.Contact, string> contact in _contactsDictByCon)
            {
                // Title falls back from Title to full name to first email address; a contact with
                // none of these gets no row and so cannot be picked in the grid.
                string title = !string.IsNullOrEmpty(contact.Key.Title) ? contact.Key.Title :
                               (!string.IsNullOrEmpty(contact.Key.Name.FullName) ? contact.Key.Name.FullName :
                               (contact.Key.Emails.Count > 0 ? contact.Key.Emails[0].Address : null));
                if (string.IsNullOrEmpty(title))
                {
                    continue;
                }
                // The tick is set only when no account contact has the same title; comparison is
                // exact and case-sensitive, so titles differing only in case count as new.
                GridContacts.Add(new GridContact { Path = contact.Value, CbColumn = !_prevContacts.Contains(title), ContactColumn = title });
            }

        }
        private void GetPrevContacts(ContactsRequest contReq)
        {
            _prevContacts = new List<string>();

            // GetContacts runs once here, so the account is read only when the Restorer is built.
            Feed<Google.Contacts.Contact> feed = contReq.GetContacts();

            // A separate feed built from the same AtomFeed is kept so that later inserts go to the
            // account's contact feed.
            _feed = new Feed<Google.Contacts.Contact>(feed.AtomFeed);

            foreach (Google.Contacts.Contact entry in feed.Entries)
            {
                // Uses the same title fallback as SetGridData, so the two sides compare like with
                // like.
                string title = !string.IsNullOrEmpty(entry.Title) ? entry.Title :
                               (!string.IsNullOrEmpty(entry.Name.FullName) ? entry.Name.FullName :
                               (entry.Emails.Count > 0 ? entry.Emails[0].Address : null));

                if (!string.IsNullOrEmpty(title) && !_prevContacts.Contains(title))
                {
                    _prevContacts.Add(title);
                }
            }
        }

        public void RestoreContact(string contPath)
        {
            // Throws KeyNotFoundException for a path that FindFiles did not return; calling it
            // twice for one path inserts the contact twice.
            Google.Contacts.Contact cont = _contactsDictByPath[contPath];
            _contReq.Insert(_feed, cont);
        }
    }

    /// <summary>
    /// Row model for the selection grid: Path names the backup file, CbColumn is the initial tick
    /// state and ContactColumn is the shown title.
    /// </summary>
    public class GridContact
    {
        private string _path;
        private bool _cbColumn;
        private string _contactColumn;

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public bool CbColumn
        {
            get { return _cbColumn; }
            set { _cbColumn = value; }
        }

        public string ContactColumn
        {
            get { return _contactColumn; }
            set { _contactColumn = value; }
        }
    }
}
