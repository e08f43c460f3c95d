// Stand-in for Aspose.Email's calendar, contact, task, journal and sticky-note items (a paid
// library that cannot be had here). MapiMessage.ToMapiMessageItem builds them from the message's
// own fields: an appointment from its subject, body, location, start and end; the rest from the
// message's "contact", "task", "journal" or "note" part in the store file, for example
//   "contact":{"nameInfo":{"displayName":"Ann Lee","givenName":"Ann","surname":"Lee"},
//              "electronicAddresses":{"email1":{"emailAddress":"ann@example.com"}},
//              "telephones":{"mobileTelephoneNumber":"+1 555 0100"},
//              "professionalInfo":{"companyName":"Example Ltd","title":"Buyer"},
//              "physicalAddresses":{"workAddress":{"address":"1 Main St, Springfield"}},
//              "personalInfo":{"businessHomePage":"https://example.com"}}
//   "task":{"status":"InProgress","priority":"High","percentComplete":0.5,"reminderSet":true,"reminderTime":"2024-03-03T09:00:00"}
//   "journal":{"briefDescription":"Phone call","companies":["Example Ltd"]}
//   "note":{"color":"Blue"}
// An appointment is saved as iCalendar through Ical.Net, a contact as a vCard through
// FolkerKinzel.VCards.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using Aspose.Email.Calendar;
using FolkerKinzel.VCards;
using FolkerKinzel.VCards.Enums;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;

namespace Aspose.Email.Calendar
{
    public enum AppointmentSaveFormat { Ics }
}

namespace Aspose.Email.Mapi
{
    public enum ContactSaveFormat { VCard }

    public enum MapiTaskStatus { NotStarted, InProgress, Complete, Waiting, Deferred }

    public enum MapiPriority { Normal, Low, High }

    public enum NoteColor { Yellow, Blue, Green, Pink, White }

    public class MapiCalendar
    {
        internal string Subject { get; set; }
        internal string Body { get; set; }
        public string Location { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        public void Save(Stream stream, AppointmentSaveFormat format)
        {
            var appointment = new CalendarEvent { Summary = Subject, Description = Body, Location = Location };
            if (StartDate != default) appointment.DtStart = new CalDateTime(StartDate, true);
            if (EndDate != default) appointment.DtEnd = new CalDateTime(EndDate, true);
            var calendar = new Ical.Net.Calendar();
            calendar.Events.Add(appointment);
            var text = Encoding.UTF8.GetBytes(new CalendarSerializer().SerializeToString(calendar));
            stream.Write(text, 0, text.Length);
        }
    }

    public class MapiContact
    {
        public MapiContactName NameInfo { get; set; }
        public MapiContactEmails ElectronicAddresses { get; set; }
        public MapiContactPhones Telephones { get; set; }
        public MapiContactWork ProfessionalInfo { get; set; }
        public MapiContactAddresses PhysicalAddresses { get; set; }
        public MapiContactWebPages PersonalInfo { get; set; }
        public MapiContactPhoto Photo { get; set; }

        public void Save(Stream stream, ContactSaveFormat format)
        {
            var card = VCardBuilder.Create();
            bool Has(string value) => !string.IsNullOrWhiteSpace(value);
            if (Has(NameInfo?.DisplayName)) card.DisplayNames.Add(NameInfo.DisplayName);
            if (Has(NameInfo?.Surname) || Has(NameInfo?.GivenName))
                card.NameViews.Add(NameBuilder.Create().AddSurname(NameInfo.Surname ?? "").AddGiven(NameInfo.GivenName ?? "").Build());
            foreach (var email in new[] { ElectronicAddresses?.Email1, ElectronicAddresses?.Email2, ElectronicAddresses?.Email3 }.Where(e => Has(e?.EmailAddress)))
                card.EMails.Add(email.EmailAddress);
            void Phone(string number, Tel type, PCl? use)
            {
                if (Has(number)) card.Phones.Add(number, p => { p.PhoneType = type; p.PropertyClass = use; });
            }
            Phone(Telephones?.PrimaryTelephoneNumber, Tel.Voice, null);
            Phone(Telephones?.BusinessTelephoneNumber, Tel.Voice, PCl.Work);
            Phone(Telephones?.MobileTelephoneNumber, Tel.Cell, null);
            Phone(Telephones?.HomeTelephoneNumber, Tel.Voice, PCl.Home);
            if (Has(ProfessionalInfo?.CompanyName))
                card.Organizations.Add(ProfessionalInfo.CompanyName, Has(ProfessionalInfo.DepartmentName) ? new[] { ProfessionalInfo.DepartmentName } : null);
            if (Has(ProfessionalInfo?.Title)) card.Titles.Add(ProfessionalInfo.Title);
            void Address(MapiContactAddress address, PCl? use)
            {
                if (Has(address?.Address)) card.Addresses.Add(AddressBuilder.Create().AddStreet(address.Address).Build(), p => p.PropertyClass = use);
            }
            Address(PhysicalAddresses?.WorkAddress, PCl.Work);
            Address(PhysicalAddresses?.HomeAddress, PCl.Home);
            Address(PhysicalAddresses?.OtherAddress, null);
            if (Has(PersonalInfo?.BusinessHomePage)) card.Urls.Add(PersonalInfo.BusinessHomePage, p => p.PropertyClass = PCl.Work);
            if (Has(PersonalInfo?.PersonalHomePage)) card.Urls.Add(PersonalInfo.PersonalHomePage, p => p.PropertyClass = PCl.Home);
            if (Photo?.Data?.Length > 0) card.Photos.AddBytes(Photo.Data, "image/jpeg");
            Vcf.Serialize(new[] { card.VCard }, stream, leaveStreamOpen: true);
        }
    }

    public class MapiContactName
    {
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
    }

    public class MapiContactEmails
    {
        public MapiContactEmail Email1 { get; set; }
        public MapiContactEmail Email2 { get; set; }
        public MapiContactEmail Email3 { get; set; }
    }

    public class MapiContactEmail
    {
        public string EmailAddress { get; set; }
    }

    public class MapiContactPhones
    {
        public string PrimaryTelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
    }

    public class MapiContactWork
    {
        public string CompanyName { get; set; }
        public string Title { get; set; }
        public string DepartmentName { get; set; }
        public string OfficeLocation { get; set; }
        public string ManagerName { get; set; }
        public string Assistant { get; set; }
    }

    public class MapiContactAddresses
    {
        public MapiContactAddress WorkAddress { get; set; }
        public MapiContactAddress HomeAddress { get; set; }
        public MapiContactAddress OtherAddress { get; set; }
    }

    public class MapiContactAddress
    {
        public string Address { get; set; }
    }

    public class MapiContactWebPages
    {
        public string PersonalHomePage { get; set; }
        public string BusinessHomePage { get; set; }
    }

    public class MapiContactPhoto
    {
        public byte[] Data { get; set; }
    }

    public class MapiTask
    {
        // These three come from the message itself: its subject, start date and end date.
        [JsonIgnore] public string Subject { get; set; }
        [JsonIgnore] public DateTime StartDate { get; set; }
        [JsonIgnore] public DateTime DueDate { get; set; }
        public MapiTaskStatus Status { get; set; }
        public MapiPriority Priority { get; set; }
        // A fraction: 0.5 is half done.
        public double PercentComplete { get; set; }
        public bool ReminderSet { get; set; }
        public DateTime ReminderTime { get; set; }
    }

    public class MapiJournal
    {
        // These three come from the message itself: its subject, start date and end date.
        [JsonIgnore] public string Subject { get; set; }
        [JsonIgnore] public DateTime StartTime { get; set; }
        [JsonIgnore] public TimeSpan Duration { get; set; }
        public string BriefDescription { get; set; }
        public string[] Companies { get; set; }
    }

    public class MapiNote
    {
        public NoteColor Color { get; set; }
    }
}
