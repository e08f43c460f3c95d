/*
 * Converts MAPI items read through Aspose.Email into EML streams, and also sets up the window and
 * a context object that writes PST output in parts. SaveAsEmlWithRichFormatting picks a branch by
 * message class prefix. Tasks, contacts and journal entries get an HTML card merged into their
 * body, sticky notes get a colored wrapper, and every other class is saved close to how the
 * library converts it. Each branch converts the item to a MailMessage with RTF preserved, copies a
 * delivery date onto it, and saves with embedded message format kept. InitializeComponent builds
 * the window in code, and PstSplitContext creates its first output PST when constructed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using LicenseApi;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using PstConverter.Desktop;

namespace PstConverter.Desktop {
    public partial class MainWindow : Window {
        /// <summary>
        /// Browser control created by InitializeComponent. It is the window's whole content, so
        /// anything shown in the window is shown through it.
        /// </summary>
        private WebView2 webView;
        /// <summary>
        /// Set on the first InitializeComponent call, so later calls return at once. This stops
        /// them from creating a second WebView2 or attaching the drag-and-drop handlers twice.
        /// </summary>
        private bool _contentLoaded;

        /// <summary>
        /// Builds the window in code: title, drop support, and a WebView2 as the sole content.
        /// DragEnter and Drop events are routed to Window_DragEnter and Window_Drop.
        /// </summary>
        public void InitializeComponent() {
            if (_contentLoaded) return;
            _contentLoaded = true;

            Title = "Solrevo OST Viewer";
            AllowDrop = true;
            DragEnter += Window_DragEnter;
            Drop += Window_Drop;

            webView = new WebView2();
            Content = webView;
        }

        /// <summary>
        /// Writes msg to outStream as EML. Class matching is a case-insensitive prefix test, so
        /// "IPM.Task.Custom" takes the task branch, and a null MessageClass falls to the last
        /// branch. The stream is written but not closed or rewound here, so the caller keeps its
        /// position and lifetime.
        /// </summary>
        private static void SaveAsEmlWithRichFormatting(MapiMessage msg, Stream outStream) {
            if (msg.MessageClass != null && msg.MessageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase)) {
                // The cast assumes ToMapiMessageItem yields a MapiTask for an IPM.Task class. Any
                // other returned type throws InvalidCastException here.
                MapiTask task = (MapiTask)msg.ToMapiMessageItem();

                // Dates are printed only when the year lies strictly between 1601 and 4500. A
                // start date in year 1601, or one in 4500 or later, shows "None". The "g" format
                // uses the current culture's short date and time.
                string startStr = (task.StartDate.Year > 1601 && task.StartDate.Year < 4500) ? task.StartDate.ToString("g") : "None";
                string dueStr = (task.DueDate.Year > 1601 && task.DueDate.Year < 4500) ? task.DueDate.ToString("g") : "None";
                // The reminder time is shown only when ReminderSet is true, as "Yes (...)".
                // Otherwise the stored time is ignored and "No" is shown.
                string reminderStr = task.ReminderSet ? $"Yes ({task.ReminderTime:g})" : "No";

                // Card placed at the top of the body. Only the subject is HTML-encoded. Status,
                // priority and percent are formatted from the item's values, and the dates are the
                // strings built above.
                string taskMetadataHtml = $@"
                <div style='font-family: Segoe UI, Tahoma, sans-serif; max-width: 600px; margin: 10px auto; border: 1px solid #e0e0e0; border-radius: 8px; box-shadow: 0 4px 6px rgba(0,0,0,0.1); background-color: #ffffff; padding: 20px;'>
                <h2 style='color: #2c3e50; border-bottom: 2px solid #3498db; padding-bottom: 10px; margin-top: 0;'>Task: {WebUtility.HtmlEncode(task.Subject ?? "")}</h2>
                <table style='width: 100%; border-collapse: collapse; margin-top: 15px;'>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555; width: 120px;'>Status</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{task.Status}</td></tr>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555;'>Priority</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{task.Priority}</td></tr>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555;'>% Complete</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{task.PercentComplete * 100}%</td></tr>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555;'>Start Date</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{startStr}</td></tr>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555;'>Due Date</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{dueStr}</td></tr>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555;'>Reminder</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{reminderStr}</td></tr>
                </table>
                </div><br/>";

                // RTF is preserved in the conversion. The HTML or plain body the conversion yields
                // is then reshaped below.
                MailConversionOptions conversionOptions = new MailConversionOptions { PreserveRtfContent = true };
                using (MailMessage mail = msg.ToMailMessage(conversionOptions)) {
                    // The date header comes from the PR_MESSAGE_DELIVERY_TIME property when the
                    // message carries it, and from DeliveryTime otherwise. The same rule is
                    // repeated in every branch.
                    MapiProperty dt = msg.Properties[MapiPropertyTag.PR_MESSAGE_DELIVERY_TIME];
                    if (dt != null) mail.Date = dt.GetDateTime(); else mail.Date = msg.DeliveryTime;

                    string htmlBody = mail.HtmlBody;
                    // Body fallback chain. HtmlBody is used if it has text. Otherwise a plain body
                    // that, once trimmed, starts with "<" and contains ">" is treated as markup.
                    // Anything else is HTML-encoded inside a pre-wrap block, so "a < b" becomes "a
                    // &lt; b" inside the pre. No body at all yields an empty string, so the later
                    // IndexOf never runs on null.
                    if (string.IsNullOrWhiteSpace(htmlBody)) {
                        if (!string.IsNullOrWhiteSpace(mail.Body)) {
                            if (mail.Body.Trim().StartsWith("<") && mail.Body.Contains(">")) {
                                htmlBody = mail.Body;
                            } else {
                                htmlBody = "<pre style='font-family: inherit; font-size: 14px; white-space: pre-wrap; word-wrap: break-word;'>" + WebUtility.HtmlEncode(mail.Body) + "</pre>";
                            }
                        } else {
                            htmlBody = "";
                        }
                    }
                    // Convert long EX paths in body if present
                    if (!string.IsNullOrEmpty(htmlBody)) {
                        // Exchange-style address paths such as "/o=.../cn=<hex id>-name" are
                        // collapsed to the trailing name; the optional 16 to 36 hex-digit prefix
                        // and its dash are dropped too, so
                        // "/o=Org/ou=Grp/cn=Recipients/cn=0a1b2c3d4e5f6a7b-jdoe" becomes "jdoe".
                        // The lookahead lets the lazy match stop only at the last "/cn=" of the
                        // path, so container names such as "cn=Recipients" are dropped too.
                        htmlBody = Regex.Replace(htmlBody, @"\/o=[a-zA-Z0-9\-_ ()\/=]+?\/cn=(?:[a-fA-F0-9]{16,36}-)?([a-zA-Z0-9\-_.]+)(?![a-zA-Z0-9\-_.]*\/cn=)", "$1", RegexOptions.IgnoreCase);
                    }

                    // The card goes right after the opening body tag so it renders first inside
                    // the page. For "<html><body class='x'>Hi" it lands just before "Hi". With no
                    // body tag, or with "<body" never followed by ">", the card is simply
                    // prepended.
                    int bodyIndex = htmlBody.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                    if (bodyIndex >= 0) {
                        int bodyEnd = htmlBody.IndexOf(">", bodyIndex);
                        if (bodyEnd >= 0) htmlBody = htmlBody.Insert(bodyEnd + 1, taskMetadataHtml);
                        else htmlBody = taskMetadataHtml + htmlBody;
                    } else {
                        htmlBody = taskMetadataHtml + htmlBody;
                    }

                    // Alternate views are cleared so the converted views cannot shadow the rebuilt
                    // HTML. The plain body is then replaced by a notice, so text-only clients see
                    // the notice instead of the original text.
                    mail.AlternateViews.Clear();
                    mail.HtmlBody = htmlBody;
                    mail.IsBodyHtml = true;
                    mail.Body = "This task item is formatted in HTML. Please use an HTML-compatible client to view its details.";

                    // Embedded message format is preserved in every branch, so attached messages
                    // are saved the same way whichever branch runs.
                    EmlSaveOptions saveOptions = new EmlSaveOptions(MailMessageSaveType.EmlFormat) {
                        PreserveEmbeddedMessageFormat = true
                    };
                    mail.Save(outStream, saveOptions);
                }
            } else if (msg.MessageClass != null && msg.MessageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)) {
                // Contact card: each optional field becomes a table row only when it has text.
                MapiContact contact = (MapiContact)msg.ToMapiMessageItem();

                string displayName = contact.NameInfo?.DisplayName ?? "";

                // Up to three e-mail addresses, four phone numbers, three postal addresses and two
                // web pages are gathered. Each entry is HTML-encoded before the entries are joined
                // with "<br/>", so user text is escaped while the line breaks stay markup. An
                // empty list yields "", which addRow then drops.
                List<string> emailsList = new List<string>();
                if (!string.IsNullOrWhiteSpace(contact.ElectronicAddresses?.Email1?.EmailAddress)) emailsList.Add(contact.ElectronicAddresses.Email1.EmailAddress);
                if (!string.IsNullOrWhiteSpace(contact.ElectronicAddresses?.Email2?.EmailAddress)) emailsList.Add(contact.ElectronicAddresses.Email2.EmailAddress);
                if (!string.IsNullOrWhiteSpace(contact.ElectronicAddresses?.Email3?.EmailAddress)) emailsList.Add(contact.ElectronicAddresses.Email3.EmailAddress);
                string emailsStr = emailsList.Count > 0 ? string.Join("<br/>", emailsList.Select(WebUtility.HtmlEncode)) : "";

                List<string> phonesList = new List<string>();
                // Phone entries carry a label such as "Mobile: " ahead of the number, and the
                // label is encoded along with it.
                if (!string.IsNullOrWhiteSpace(contact.Telephones?.PrimaryTelephoneNumber)) phonesList.Add("Primary: " + contact.Telephones.PrimaryTelephoneNumber);
                if (!string.IsNullOrWhiteSpace(contact.Telephones?.BusinessTelephoneNumber)) phonesList.Add("Business: " + contact.Telephones.BusinessTelephoneNumber);
                if (!string.IsNullOrWhiteSpace(contact.Telephones?.HomeTelephoneNumber)) phonesList.Add("Home: " + contact.Telephones.HomeTelephoneNumber);
                if (!string.IsNullOrWhiteSpace(contact.Telephones?.MobileTelephoneNumber)) phonesList.Add("Mobile: " + contact.Telephones.MobileTelephoneNumber);
                string phonesStr = phonesList.Count > 0 ? string.Join("<br/>", phonesList.Select(WebUtility.HtmlEncode)) : "";

                List<string> physicalAddresses = new List<string>();
                if (!string.IsNullOrWhiteSpace(contact.PhysicalAddresses?.WorkAddress?.Address)) physicalAddresses.Add("Work: " + contact.PhysicalAddresses.WorkAddress.Address);
                if (!string.IsNullOrWhiteSpace(contact.PhysicalAddresses?.HomeAddress?.Address)) physicalAddresses.Add("Home: " + contact.PhysicalAddresses.HomeAddress.Address);
                if (!string.IsNullOrWhiteSpace(contact.PhysicalAddresses?.OtherAddress?.Address)) physicalAddresses.Add("Other: " + contact.PhysicalAddresses.OtherAddress.Address);
                string addressesStr = physicalAddresses.Count > 0 ? string.Join("<br/>", physicalAddresses.Select(WebUtility.HtmlEncode)) : "";

                List<string> websites = new List<string>();
                if (!string.IsNullOrWhiteSpace(contact.PersonalInfo?.PersonalHomePage)) websites.Add(contact.PersonalInfo.PersonalHomePage);
                if (!string.IsNullOrWhiteSpace(contact.PersonalInfo?.BusinessHomePage)) websites.Add(contact.PersonalInfo.BusinessHomePage);
                // Each web page becomes a link whose href and text are the same encoded value. The
                // value is used as written, with no scheme added.
                string websitesStr = websites.Count > 0 ? string.Join("<br/>", websites.Select(w => $"<a href='{WebUtility.HtmlEncode(w)}'>{WebUtility.HtmlEncode(w)}</a>")) : "";

                string companyStr = contact.ProfessionalInfo?.CompanyName ?? "";
                string jobTitleStr = contact.ProfessionalInfo?.Title ?? "";
                string depStr = contact.ProfessionalInfo?.DepartmentName ?? "";
                // Categories come from the raw MapiMessage rather than the contact view. They are
                // joined with ", " and encoded when the Categories row is added.
                string categoriesStr = msg.Categories != null ? string.Join(", ", msg.Categories) : "";

                string photoHtml = "";
                // The photo is embedded as a base64 data URI labelled image/jpeg, whatever format
                // its bytes are in, and it floats to the right of the heading. Missing or empty
                // photo data leaves photoHtml empty.
                if (contact.Photo != null && contact.Photo.Data != null && contact.Photo.Data.Length > 0) {
                    string base64 = Convert.ToBase64String(contact.Photo.Data);
                    photoHtml = $"<img src='data:image/jpeg;base64,{base64}' style='max-width: 120px; max-height: 120px; border-radius: 8px; float: right; margin-left: 20px; border: 1px solid #ccc;' />";
                }

                StringBuilder rowsHtml = new StringBuilder();
                // Row helper. Values arrive already encoded, because the list fields above contain
                // "<br/>" and links that must not be escaped a second time. Blank values add no
                // row, and rows appear in call order.
                Action<string, string> addRow = (label, val) => {
                    if (!String.IsNullOrWhiteSpace(val)) {
                        rowsHtml.AppendLine($"<tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555; width: 120px; vertical-align: top;'>{label}</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333; vertical-align: top;'>{val}</td></tr>");
                    }
                };
                addRow("Name", WebUtility.HtmlEncode(displayName));
                addRow("Job Title", WebUtility.HtmlEncode(jobTitleStr));
                addRow("Company", WebUtility.HtmlEncode(companyStr));
                addRow("Department", WebUtility.HtmlEncode(depStr));
                addRow("Email", emailsStr);
                addRow("Phone", phonesStr);
                addRow("Address", addressesStr);
                addRow("Website", websitesStr);
                addRow("Categories", WebUtility.HtmlEncode(categoriesStr));

                // overflow: hidden on the card keeps the floated photo inside the card's border.
                string contactMetadataHtml = $@"
                <div style='font-family: Segoe UI, Tahoma, sans-serif; max-width: 600px; margin: 10px auto; border: 1px solid #e0e0e0; border-radius: 8px; box-shadow: 0 4px 6px rgba(0,0,0,0.1); background-color: #ffffff; padding: 20px; overflow: hidden;'>
                {photoHtml}
                <h2 style='color: #2c3e50; border-bottom: 2px solid #3498db; padding-bottom: 10px; margin-top: 0;'>Contact: {WebUtility.HtmlEncode(displayName)}</h2>
                <table style='width: 100%; border-collapse: collapse; margin-top: 15px;'>
                {rowsHtml.ToString()}
                </table>
                </div><br/>";

                MailConversionOptions conversionOptions = new MailConversionOptions { PreserveRtfContent = true };
                using (MailMessage mail = msg.ToMailMessage(conversionOptions)) {
                    MapiProperty dt = msg.Properties[MapiPropertyTag.PR_MESSAGE_DELIVERY_TIME];
                    if (dt != null) mail.Date = dt.GetDateTime(); else mail.Date = msg.DeliveryTime;

                    // Strip auto-generated VCFs
                    var attachmentsToRemove = mail.Attachments.Where(a => (a.ContentType?.MediaType?.Contains("vcard", StringComparison.OrdinalIgnoreCase) ?? false) || (a.Name?.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
                    // Matching attachments are collected into a list first and removed afterwards,
                    // so the collection is not changed while it is being enumerated. An attachment
                    // is dropped when its media type contains "vcard" or its name ends in ".vcf",
                    // case-insensitive. A null type or name counts as no match.
                    foreach (var a in attachmentsToRemove) mail.Attachments.Remove(a);

                    string htmlBody = mail.HtmlBody;
                    if (string.IsNullOrWhiteSpace(htmlBody)) {
                        if (!string.IsNullOrWhiteSpace(mail.Body)) {
                            if (mail.Body.Trim().StartsWith("<") && mail.Body.Contains(">")) {
                                htmlBody = mail.Body;
                            } else {
                                htmlBody = "<pre style='font-family: inherit; font-size: 14px; white-space: pre-wrap; word-wrap: break-word;'>" + WebUtility.HtmlEncode(mail.Body) + "</pre>";
                            }
                        } else {
                            htmlBody = "";
                        }
                    }

                    // Always try to rebuild HTML to resolve embedded base64 cid images
                    string rebuiltHtml = GetHtmlWithBase64Images(msg);
                    // The rebuilt HTML replaces the fallback body only when it has text and
                    // differs from it. A blank result keeps the plain-text or pre-wrapped body
                    // built above.
                    if (!string.IsNullOrWhiteSpace(rebuiltHtml) && rebuiltHtml != htmlBody) {
                        htmlBody = rebuiltHtml;
                    }

                    // Same placement rule as the task card: after the opening body tag, otherwise
                    // prepended.
                    int bodyIndex = htmlBody.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                    if (bodyIndex >= 0) {
                        int bodyEnd = htmlBody.IndexOf(">", bodyIndex);
                        if (bodyEnd >= 0) htmlBody = htmlBody.Insert(bodyEnd + 1, contactMetadataHtml);
                        else htmlBody = contactMetadataHtml + htmlBody;
                    } else {
                        htmlBody = contactMetadataHtml + htmlBody;
                    }

                    mail.AlternateViews.Clear();
                    mail.HtmlBody = htmlBody;
                    mail.IsBodyHtml = true;
                    mail.Body = "This contact item is formatted in HTML. Please use an HTML-compatible client to view its details.";

                    EmlSaveOptions saveOptions = new EmlSaveOptions(MailMessageSaveType.EmlFormat) {
                        PreserveEmbeddedMessageFormat = true
                    };
                    mail.Save(outStream, saveOptions);
                }
            } else if (msg.MessageClass != null && msg.MessageClass.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase)) {
                // Journal branch. It casts like the task branch, so a returned item that is not a
                // MapiJournal throws here.
                MapiJournal journal = (MapiJournal)msg.ToMapiMessageItem();

                string subjectStr = journal.Subject ?? "";
                string typeStr = journal.BriefDescription ?? "";
                // Companies are comma-joined, so two companies "A" and "B" give "A, B". A null or
                // empty array gives an empty cell.
                string companyStr = journal.Companies != null && journal.Companies.Length > 0 ? string.Join(", ", journal.Companies) : "";
                // Same year window as the task dates: years outside the open range print "None".
                string startTimeStr = (journal.StartTime.Year > 1601 && journal.StartTime.Year < 4500) ? journal.StartTime.ToString("g") : "None";
                // Duration is printed from TotalMinutes, which can be fractional: 90 seconds
                // prints "1.5 minutes". Zero or a negative duration prints "0 minutes".
                string durationStr = journal.Duration.TotalMinutes > 0 ? $"{journal.Duration.TotalMinutes} minutes" : "0 minutes";

                // Unlike the task card, every journal value is HTML-encoded, including the
                // preformatted time and duration.
                string journalMetadataHtml = $@"
                <div style='font-family: Segoe UI, Tahoma, sans-serif; max-width: 600px; margin: 10px auto; border: 1px solid #e0e0e0; border-radius: 8px; box-shadow: 0 4px 6px rgba(0,0,0,0.1); background-color: #ffffff; padding: 20px;'>
                <h2 style='color: #2c3e50; border-bottom: 2px solid #3498db; padding-bottom: 10px; margin-top: 0;'>Journal: {WebUtility.HtmlEncode(subjectStr)}</h2>
                <table style='width: 100%; border-collapse: collapse; margin-top: 15px;'>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555; width: 120px;'>Subject</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{WebUtility.HtmlEncode(subjectStr)}</td></tr>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555;'>Entry Type</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{WebUtility.HtmlEncode(typeStr)}</td></tr>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555;'>Company</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{WebUtility.HtmlEncode(companyStr)}</td></tr>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555;'>Start Time</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{WebUtility.HtmlEncode(startTimeStr)}</td></tr>
                <tr><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; font-weight: bold; color: #555;'>Duration</td><td style='padding: 8px; border-bottom: 1px solid #f0f0f0; color: #333;'>{WebUtility.HtmlEncode(durationStr)}</td></tr>
                </table>
                </div><br/>";

                MailConversionOptions conversionOptions = new MailConversionOptions { PreserveRtfContent = true };
                using (MailMessage mail = msg.ToMailMessage(conversionOptions)) {
                    MapiProperty dt = msg.Properties[MapiPropertyTag.PR_MESSAGE_DELIVERY_TIME];
                    if (dt != null) mail.Date = dt.GetDateTime(); else mail.Date = msg.DeliveryTime;

                    string htmlBody = mail.HtmlBody;
                    if (string.IsNullOrWhiteSpace(htmlBody)) {
                        if (!string.IsNullOrWhiteSpace(mail.Body)) {
                            if (mail.Body.Trim().StartsWith("<") && mail.Body.Contains(">")) {
                                htmlBody = mail.Body;
                            } else {
                                htmlBody = "<pre style='font-family: inherit; font-size: 14px; white-space: pre-wrap; word-wrap: break-word;'>" + WebUtility.HtmlEncode(mail.Body) + "</pre>";
                            }
                        } else {
                            htmlBody = "";
                        }
                    }

                    // The journal card is placed by the same rule as the task card.
                    int bodyIndex = htmlBody.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                    if (bodyIndex >= 0) {
                        int bodyEnd = htmlBody.IndexOf(">", bodyIndex);
                        if (bodyEnd >= 0) htmlBody = htmlBody.Insert(bodyEnd + 1, journalMetadataHtml);
                        else htmlBody = journalMetadataHtml + htmlBody;
                    } else {
                        htmlBody = journalMetadataHtml + htmlBody;
                    }

                    mail.AlternateViews.Clear();
                    mail.HtmlBody = htmlBody;
                    mail.IsBodyHtml = true;
                    mail.Body = "This journal item is formatted in HTML. Please use an HTML-compatible client to view its details.";

                    EmlSaveOptions saveOptions = new EmlSaveOptions(MailMessageSaveType.EmlFormat) {
                        PreserveEmbeddedMessageFormat = true
                    };
                    mail.Save(outStream, saveOptions);
                }
            } else if (msg.MessageClass != null && msg.MessageClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase)) {
                // Sticky note branch. Instead of a metadata card, the whole body is wrapped in a
                // div colored by the note's color.
                MapiNote note = (MapiNote)msg.ToMapiMessageItem();

                string bgColor = "#FFF7D1"; // Default yellow
                // Colors without a case keep the default set above, so Yellow and any unlisted
                // value look the same.
                switch (note.Color) {
                    case NoteColor.Blue: bgColor = "#E1F2FA"; break;
                    case NoteColor.Green: bgColor = "#E1FCD0"; break;
                    case NoteColor.Pink: bgColor = "#FFE0E0"; break;
                    case NoteColor.White: bgColor = "#FFFFFF"; break;
                    case NoteColor.Yellow: bgColor = "#FFF7D1"; break;
                }

                MailConversionOptions conversionOptions = new MailConversionOptions { PreserveRtfContent = true };
                using (MailMessage mail = msg.ToMailMessage(conversionOptions)) {
                    MapiProperty dt = msg.Properties[MapiPropertyTag.PR_MESSAGE_DELIVERY_TIME];
                    if (dt != null) mail.Date = dt.GetDateTime(); else mail.Date = msg.DeliveryTime;

                    string htmlBody = mail.HtmlBody;
                    if (string.IsNullOrWhiteSpace(htmlBody)) {
                        if (!string.IsNullOrWhiteSpace(mail.Body)) {
                            if (mail.Body.Trim().StartsWith("<") && mail.Body.Contains(">")) {
                                htmlBody = mail.Body;
                            } else {
                                htmlBody = "<pre style='font-family: inherit; font-size: 14px; white-space: pre-wrap; word-wrap: break-word;'>" + WebUtility.HtmlEncode(mail.Body) + "</pre>";
                            }
                        } else {
                            htmlBody = "";
                        }
                    }

                    // The opening and closing tags are kept apart so the body can be placed
                    // between them.
                    string noteDiv = $@"
                <div style='background-color: {bgColor}; padding: 20px; border: 1px solid #e0e0e0; box-shadow: 3px 3px 6px rgba(0,0,0,0.15); font-family: Segoe UI, Tahoma, sans-serif; min-height: 200px; max-width: 600px; margin: 15px;'>
                ";
                    string divEnd = "</div>";

                    int bodyIndex = htmlBody.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                    if (bodyIndex >= 0) {
                        int bodyEnd = htmlBody.IndexOf(">", bodyIndex);
                        if (bodyEnd >= 0) {
                            htmlBody = htmlBody.Insert(bodyEnd + 1, noteDiv);
                            // The closing tag position is looked up after the opening div is
                            // inserted, so the index already includes that shift. LastIndexOf
                            // picks the final "</body>", and if there is none the div is closed at
                            // the end of the text.
                            int closeBodyIndex = htmlBody.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                            if (closeBodyIndex >= 0) {
                                htmlBody = htmlBody.Insert(closeBodyIndex, divEnd);
                            } else {
                                htmlBody += divEnd;
                            }
                        } else {
                            // With "<body" but no ">" after it, or no body tag at all, the wrapper
                            // surrounds the whole string.
                            htmlBody = noteDiv + htmlBody + divEnd;
                        }
                    } else {
                        htmlBody = noteDiv + htmlBody + divEnd;
                    }

                    mail.AlternateViews.Clear();
                    mail.HtmlBody = htmlBody;
                    mail.IsBodyHtml = true;
                    // The plain notice also mentions color, which only the HTML view carries.
                    mail.Body = "This note item is formatted in HTML. Please use an HTML-compatible client to view its details and color.";

                    EmlSaveOptions saveOptions = new EmlSaveOptions(MailMessageSaveType.EmlFormat) {
                        PreserveEmbeddedMessageFormat = true
                    };
                    mail.Save(outStream, saveOptions);
                }
            } else {
                // Every other class, including a null MessageClass, is saved with no card. Only
                // the date and the HTML check below are applied.
                MailConversionOptions conversionOptions = new MailConversionOptions { PreserveRtfContent = true };
                using (MailMessage mail = msg.ToMailMessage(conversionOptions)) {
                    MapiProperty dt = msg.Properties[MapiPropertyTag.PR_MESSAGE_DELIVERY_TIME];
                    if (dt != null) mail.Date = dt.GetDateTime(); else mail.Date = msg.DeliveryTime;

                    // A non-HTML body whose trimmed text starts with "<html" (any case) is
                    // promoted to the HTML body. Unlike the branches above, a body that starts
                    // with any other tag stays plain. Alternate views are not cleared here.
                    if (!mail.IsBodyHtml && !string.IsNullOrWhiteSpace(mail.Body) && mail.Body.Trim().StartsWith("<html", StringComparison.OrdinalIgnoreCase)) {
                        mail.HtmlBody = mail.Body;
                        mail.IsBodyHtml = true;
                    }

                    EmlSaveOptions saveOptions = new EmlSaveOptions(MailMessageSaveType.EmlFormat) {
                        PreserveEmbeddedMessageFormat = true
                    };
                    mail.Save(outStream, saveOptions);
                }
            }
        }

        private partial class PstSplitContext : IDisposable {
            /// <summary>
            /// Part size limit in megabytes. Any value above zero turns on numbered part files;
            /// zero or less writes a single file at BasePstPath.
            /// </summary>
            public long SplitSizeMb;
            /// <summary>
            /// Path the part file names are derived from; its folder and its name without extension
            /// are reused.
            /// </summary>
            public string BasePstPath;
            /// <summary>
            /// Number used in the current part's file name, starting at 1.
            /// </summary>
            public int CurrentPart;
            /// <summary>
            /// Storage opened for the current part, created in the constructor.
            /// </summary>
            public PersonalStorage CurrentPst;
            public string CurrentPstPath;
            /// <summary>
            /// Caller-owned list that receives each created PST path. Null means paths are not
            /// recorded.
            /// </summary>
            private List<string> _createdFiles;

            /// <summary>
            /// Creates the first output file during construction. For "C:\out\mail.pst" with a
            /// limit above zero the file is "C:\out\mail_part1.pst"; with zero it is
            /// "C:\out\mail.pst" itself.
            /// </summary>
            public PstSplitContext(long splitSizeMb, string basePstPath, List<string> createdFiles = null) {
                SplitSizeMb = splitSizeMb;
                BasePstPath = basePstPath;
                CurrentPart = 1;
                _createdFiles = createdFiles;
                if (SplitSizeMb > 0) {
                    // A path with no folder gives a null directory, which becomes "". Path.Combine
                    // then yields just the file name, relative to the working directory.
                    string folder = Path.GetDirectoryName(basePstPath) ?? "";
                    string fileName = Path.GetFileNameWithoutExtension(basePstPath);
                    CurrentPstPath = Path.Combine(folder, $"{fileName}_part{CurrentPart}.pst");
                } else {
                    CurrentPstPath = basePstPath;
                }
                // An existing file at the target path is deleted first, so earlier output there is
                // replaced rather than opened.
                if (File.Exists(CurrentPstPath)) File.Delete(CurrentPstPath);
                // The storage is created in the Unicode PST format.
                CurrentPst = PersonalStorage.Create(CurrentPstPath, FileFormatVersion.Unicode);
                // The path is recorded before InitializeNewPst runs, so it stays listed even if
                // that setup throws.
                if (_createdFiles != null) _createdFiles.Add(CurrentPstPath);
                // Initialization runs last, on the storage and path already stored in the fields.
                InitializeNewPst(CurrentPst, CurrentPstPath);
            }
        }
    }
}
