/*
 * Stands in for the GData .NET client's request layer and for the Google Contacts service it
 * spoke to. Each account is a local Atom feed file, ContactsAccounts/<user>.xml under the roaming
 * application-data folder, in GData's element names: entries with the contact-group category are
 * the account's groups, the others its contacts. A missing file is an empty account.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Google.Contacts;
using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;

namespace Google.GData.Client
{
    public class RequestSettings
    {
        public RequestSettings(string applicationName, string user, string password)
        {
            Application = applicationName;
            User = user;
            Password = password;
        }

        public string Application { get; }
        public string User { get; }
        public string Password { get; }
        /// <summary>
        /// AutoPaging and UseSSL are only stored in this stub, which reads the whole file at once
        /// and uses no connection, unlike the GData client, which uses them for paging and for
        /// choosing https.
        /// </summary>
        public bool AutoPaging { get; set; }
        public bool UseSSL { get; set; }
    }

    /// <summary>One feed read from the account file: the file it came from and its entries.</summary>
    public class AtomFeed
    {
        public AtomFeed(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
        public List<object> Entries { get; } = new List<object>();
    }

    public class Feed<T>
    {
        public Feed(AtomFeed atomFeed)
        {
            AtomFeed = atomFeed;
        }

        public AtomFeed AtomFeed { get; }
        public IEnumerable<T> Entries => AtomFeed.Entries.OfType<T>();
    }
}

namespace Google.GData.Contacts
{
    public class ContactsService
    {
        public ContactsService(string applicationName)
        {
            ApplicationName = applicationName;
        }

        public string ApplicationName { get; }
    }
}

namespace Google.Contacts
{
    public class ContactsRequest
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        private static readonly XNamespace GContact = "http://schemas.google.com/contact/2008";
        private const string GroupKind = "http://schemas.google.com/contact/2008#group";

        public ContactsRequest(RequestSettings settings)
        {
            Settings = settings;
        }

        public RequestSettings Settings { get; }
        public ContactsService Service { get; set; }

        private string AccountFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ContactsAccounts", Settings.User + ".xml");

        /// <summary>
        /// Only title, content, name and e-mail addresses are read back, so the other fields that
        /// Insert writes are lost on reading, whereas the service returns every field of a contact.
        /// </summary>
        public Feed<Contact> GetContacts()
        {
            AtomFeed feed = new AtomFeed(AccountFile);
            foreach (XElement entry in ReadEntries(false))
            {
                Contact contact = new Contact
                {
                    Title = (string)entry.Element(Atom + "title"),
                    Content = (string)entry.Element(Atom + "content")
                };
                XElement name = entry.Element(Gd + "name");
                if (name != null)
                {
                    contact.Name.FullName = (string)name.Element(Gd + "fullName");
                    contact.Name.GivenName = (string)name.Element(Gd + "givenName");
                    contact.Name.FamilyName = (string)name.Element(Gd + "familyName");
                }
                foreach (XElement email in entry.Elements(Gd + "email"))
                {
                    contact.Emails.Add(new EMail((string)email.Attribute("address"), (string)email.Attribute("rel")) { Primary = (string)email.Attribute("primary") == "true" });
                }
                feed.Entries.Add(contact);
            }
            return new Feed<Contact>(feed);
        }

        public Feed<Group> GetGroups()
        {
            AtomFeed feed = new AtomFeed(AccountFile);
            foreach (XElement entry in ReadEntries(true))
            {
                feed.Entries.Add(new Group { Id = (string)entry.Element(Atom + "id"), Title = (string)entry.Element(Atom + "title") });
            }
            return new Feed<Group>(feed);
        }

        /// <summary>Appends the contact to the feed's account file and saves it.</summary>
        public Contact Insert(Feed<Contact> feed, Contact entry)
        {
            XDocument doc = Load(feed.AtomFeed.FilePath);
            doc.Root.Add(ToEntry(entry));
            Directory.CreateDirectory(Path.GetDirectoryName(feed.AtomFeed.FilePath));
            doc.Save(feed.AtomFeed.FilePath);
            feed.AtomFeed.Entries.Add(entry);
            return entry;
        }

        private IEnumerable<XElement> ReadEntries(bool groups)
        {
            return Load(AccountFile).Root.Elements(Atom + "entry")
                .Where(e => e.Elements(Atom + "category").Any(c => (string)c.Attribute("term") == GroupKind) == groups);
        }

        private static XDocument Load(string path)
        {
            return File.Exists(path) ? XDocument.Load(path) :
                new XDocument(new XElement(Atom + "feed", new XAttribute(XNamespace.Xmlns + "gd", Gd), new XAttribute(XNamespace.Xmlns + "gContact", GContact)));
        }

        private static XElement Text(XName name, string value)
        {
            return value == null ? null : new XElement(name, value);
        }

        private static XElement ToEntry(Contact c)
        {
            // Events are written with their start date alone, dropping the end time and all-day
            // flag that the GData client serializes.
            return new XElement(Atom + "entry",
                new XElement(Atom + "category", new XAttribute("scheme", "http://schemas.google.com/g/2005#kind"), new XAttribute("term", "http://schemas.google.com/contact/2008#contact")),
                Text(Atom + "title", c.Title),
                Text(Atom + "content", c.Content),
                new XElement(Gd + "name", Text(Gd + "fullName", c.Name.FullName), Text(Gd + "givenName", c.Name.GivenName), Text(Gd + "familyName", c.Name.FamilyName)),
                Text(GContact + "nickname", c.ContactEntry.Nickname),
                c.ContactEntry.Birthday == null ? null : new XElement(GContact + "birthday", new XAttribute("when", c.ContactEntry.Birthday)),
                c.Organizations.Select(o => new XElement(Gd + "organization", new XAttribute("rel", o.Rel), Text(Gd + "orgName", o.Name), Text(Gd + "orgTitle", o.Title))),
                c.Emails.Select(m => new XElement(Gd + "email", new XAttribute("address", m.Address), new XAttribute("rel", m.Rel), new XAttribute("primary", m.Primary))),
                c.IMs.Select(i => new XElement(Gd + "im", new XAttribute("address", i.Address), new XAttribute("protocol", i.Protocol), new XAttribute("rel", i.Rel))),
                c.Phonenumbers.Select(p => new XElement(Gd + "phoneNumber", new XAttribute("rel", p.Rel), p.Value)),
                c.PostalAddresses.Select(a => new XElement(Gd + "structuredPostalAddress", new XAttribute("rel", a.Rel), Text(Gd + "formattedAddress", a.FormattedAddress))),
                c.ContactEntry.Events.Select(v => new XElement(GContact + "event", new XAttribute("rel", v.Relation),
                    new XElement(Gd + "when", new XAttribute("startTime", v.When.StartTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))))),
                c.ContactEntry.Relations.Select(r => new XElement(GContact + "relation", new XAttribute("rel", r.Rel), r.Value)),
                c.ContactEntry.UserDefinedFields.Select(u => new XElement(GContact + "userDefinedField", new XAttribute("key", u.Key), new XAttribute("value", u.Value))),
                c.ContactEntry.Websites.Select(w => new XElement(GContact + "website", new XAttribute("href", w.Href), new XAttribute("rel", w.Rel))),
                c.GroupMembership.Select(g => new XElement(GContact + "groupMembershipInfo", new XAttribute("deleted", "false"), new XAttribute("href", g.HRef))));
        }
    }
}
