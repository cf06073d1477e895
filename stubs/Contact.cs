/*
 * Stands in for the GData .NET contacts client (Google.Contacts, Google.GData.Extensions,
 * Google.GData.Contacts): the contact model with the members that the restorer sets and reads.
 */
using System;
using System.Collections.Generic;
using Google.GData.Contacts;
using Google.GData.Extensions;

namespace Google.Contacts
{
    public class Contact
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public Name Name { get; } = new Name();
        public ContactEntry ContactEntry { get; } = new ContactEntry();
        public List<Organization> Organizations { get; } = new List<Organization>();
        public List<EMail> Emails { get; } = new List<EMail>();
        public List<IMAddress> IMs { get; } = new List<IMAddress>();
        public List<PhoneNumber> Phonenumbers { get; } = new List<PhoneNumber>();
        public List<StructuredPostalAddress> PostalAddresses { get; } = new List<StructuredPostalAddress>();
        public List<GroupMembership> GroupMembership { get; } = new List<GroupMembership>();
    }

    /// <summary>A contact group of the account: Id is the href that memberships name.</summary>
    public class Group
    {
        public string Id { get; set; }
        public string Title { get; set; }
    }
}

namespace Google.GData.Extensions
{
    public class Name
    {
        public string FullName { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
    }

    public class Organization
    {
        public string Rel { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
    }

    public class EMail
    {
        public EMail(string address, string rel)
        {
            Address = address;
            Rel = rel;
        }

        public string Address { get; set; }
        public string Rel { get; set; }
        public bool Primary { get; set; }
    }

    public class IMAddress
    {
        public IMAddress(string address)
        {
            Address = address;
        }

        public string Address { get; set; }
        public string Protocol { get; set; }
        public string Rel { get; set; }
    }

    public class PhoneNumber
    {
        public PhoneNumber(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
        public string Rel { get; set; }
    }

    public class StructuredPostalAddress
    {
        public string Rel { get; set; }
        public string FormattedAddress { get; set; }
    }

    public class When
    {
        public When(DateTime start, DateTime end, bool allDay)
        {
            StartTime = start;
            EndTime = end;
            AllDay = allDay;
        }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool AllDay { get; set; }
    }
}

namespace Google.GData.Contacts
{
    public class ContactEntry
    {
        public string Nickname { get; set; }
        public string Birthday { get; set; }
        public List<Event> Events { get; } = new List<Event>();
        public List<Relation> Relations { get; } = new List<Relation>();
        public List<UserDefinedField> UserDefinedFields { get; } = new List<UserDefinedField>();
        public List<Website> Websites { get; } = new List<Website>();
    }

    public class Event
    {
        public string Relation { get; set; }
        public When When { get; set; }
    }

    public class Relation
    {
        public string Rel { get; set; }
        public string Value { get; set; }
    }

    public class UserDefinedField
    {
        public UserDefinedField(string value, string key)
        {
            Value = value;
            Key = key;
        }

        public string Value { get; set; }
        public string Key { get; set; }
    }

    public class Website
    {
        public string Rel { get; set; }
        public string Href { get; set; }
    }

    public class GroupMembership
    {
        public string HRef { get; set; }
    }
}
