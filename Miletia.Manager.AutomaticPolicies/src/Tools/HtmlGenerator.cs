/*
 * Turns monitoring and task data into HTML strings for email bodies, writing table-based markup
 * with inline styles through an HtmlTextWriter over a StringWriter. The weekly report is assembled
 * from paired helpers: each Create or Start call opens a fixed number of elements, and its
 * matching Close or End call closes the same number, so the pairs must be nested in order.
 * Attributes and styles queued with AddAttribute or AddStyleAttribute attach to the next
 * RenderBeginTag. That pending queue and the writer's open-tag stack are the only state the
 * helpers share. The other public methods each return a standalone table, or a set of table rows,
 * filled with localized labels.
 */
namespace Miletia.Manager.AutomaticPolicies.Tools {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.UI;
    using System.IO;
    using System.ComponentModel;
    using System.Threading.Tasks;
    using System.Web.UI.WebControls;
    using Miletia.Common;
    using Miletia.Common.AutomaticPolicies;
    using Miletia.Manager.Common.Domain.Monitoring;
    using Miletia.Manager.Common.Domain.Tasks;
    using Miletia.Manager.Common.Utils;
    using Miletia.Manager.Common.Models;
    using Miletia.Manager.Common.Domain.WebManager;
    using Miletia.Common.Utils;
    using Miletia.Common.Manager;
    using Miletia.Common.Monitoring;
    using Miletia.Manager.Common.Domain.ViewModels.MonitoringViewModels;

    /// <summary>
    /// Has no fields. Every method is static and works only on the writer it is given or one it
    /// creates, plus localized strings.
    /// </summary>
    public class HtmlGenerator {
        /// <summary>
        /// Builds the whole weekly report as one HTML string. The two detail lists and
        /// incidentsOpen are shown as given, while every other figure is counted here from
        /// notifications by TriggerType. Images use cid: URLs, which a mail client resolves only to
        /// inline MIME parts carrying that Content-ID, so the message that carries this body must
        /// attach them.
        /// </summary>
        public static string BuildWeeklyReportMailContent(string managerName, string managerAddress,
            DateTime from, DateTime to, IList<NotificationPoco> notifications,
            int incidentsOpen,
            List<KeyValuePair<string, int>> modifiedTemplates,
            List<KeyValuePair<string, int>> modifiedRules,
            List<KeyValuePair<string, int>> modifiedAutomaticPolicies,
            List<KeyValuePair<string, int>> triggeredAutomaticPolicies,
            bool isPremiumVersion)
        {
            // The HtmlTextWriter writes into this buffer. Its text is read after the using block
            // ends, because a StringWriter keeps its contents after disposal.
            var stringWriter = new StringWriter();
            // Appended to the titles of the incident, monitoring and automatic policy sections.
            // For a non-premium manager "Monitoring " becomes "Monitoring (not available)", and
            // the counts are still computed and shown.
            var premiumVersionString = isPremiumVersion ? string.Empty : "(not available)";

            using (var writer = new HtmlTextWriter(stringWriter))
            {
                // Opening order is: the outer full-width table cell, then the 700-wide main panel,
                // whose rows hold the logo, the title, the notifications panel and the pager. Each
                // opener is matched, in reverse order, by EndNotificationsContentPanel,
                // EndMainContentPanel and CloseWeeklyReport below.
                CreateWeeklyReport(writer);
                StartMainContentPanel(writer);

                // Logo
                AddLogoToWeeklyReport(writer, managerAddress);

                // Title
                AddTitleToWeeklyReport(writer, "Weekly Activity Report", from, to);

                // Notifications Container
                StartNotificationsContentPanel(writer);

                // Enum.GetValues returns members in ascending order of their underlying values, so
                // that order, not the order of the cases below, sets the order of the sections. A
                // member with no case produces only the spacer row after the switch.
                foreach (NotificationReportType notificationReportingType in Enum.GetValues(typeof(NotificationReportType)))
                {
                    // Each case follows the same pattern: a section title, a spacer, one row of
                    // count boxes separated by gaps, and optionally detail blocks. The third box
                    // is passed lastItem so that it is right-aligned.
                    switch (notificationReportingType)
                    {
                        case NotificationReportType.Task:
                            AddNotificationContainerTitle(writer, "Task");
                            AddBlankLine(writer);
                            StartNotificationContainerLine(writer);

                            // Counts only notifications of type TaskPublishedWithoutRight, while
                            // the succeeded and failed figures each combine several trigger types.
                            var tasks = notifications.Count(x => x.Type == TriggerType.TaskPublishedWithoutRight);
                            var tasksSuccess = notifications.Count(x => x.Type == TriggerType.TaskCompleted || x.Type == TriggerType.TaskCompletedLocked);
                            var tasksFailed = notifications.Count(x => x.Type == TriggerType.TaskFailed || x.Type == TriggerType.TaskFailedWithoutHistory || x.Type == TriggerType.TaskFailedWithRestart);

                            AddNotificationItem(writer, "cid:task", "published tasks", tasks);
                            // A gap of 24 pixels between the first two boxes, which both float
                            // left.
                            AddSpaceBetweenItem(writer);

                            AddNotificationItem(writer, "cid:task-success", "succeeded tasks", tasksSuccess);
                            // The gap before the right-aligned last box is 1 pixel wide instead of
                            // 24, so the remaining width falls between the left-floated and
                            // right-floated boxes.
                            AddSpaceBetweenItem(writer, true);

                            AddNotificationItem(writer, "cid:task-failed", "failed tasks", tasksFailed, true);
                            EndNotificationContainerLine(writer);
                            break;
                        case NotificationReportType.Incident:
                            AddNotificationContainerTitle(writer, "Incident" + premiumVersionString);
                            AddBlankLine(writer);
                            StartNotificationContainerLine(writer);

                            // Only incidents opened or closed within the notifications are counted
                            // here. The "still open" figure comes straight from the incidentsOpen
                            // argument.
                            var incidentOpen        = notifications.Count(x => x.Type == TriggerType.IncidentOpened);
                            var incidentClosed      = notifications.Count(x => x.Type == TriggerType.IncidentClosed);

                            AddNotificationItem(writer, "cid:incidents-open", "opened", incidentOpen);
                            AddSpaceBetweenItem(writer);

                            AddNotificationItem(writer, "cid:incidents-closed", "closed", incidentClosed);
                            AddSpaceBetweenItem(writer, true);

                            // lastItem aligns this box right, like the third box of every section.
                            AddNotificationItem(writer, "cid:incidents-inprogress", "still open", incidentsOpen, true);
                            EndNotificationContainerLine(writer);
                            break;
                        case NotificationReportType.Device:
                            AddNotificationContainerTitle(writer, "Device");
                            AddBlankLine(writer);
                            StartNotificationContainerLine(writer);

                            var deviceDetected = notifications.Count(x => x.Type == TriggerType.DeviceDiscovered);
                            // Pulse notifications are split by RecipeId. Those with 0 count here
                            // as enrolled devices, and those with any other id count below as
                            // executed policies.
                            var deviceEnrolled = notifications.Count(x => x.Type == TriggerType.Pulse && x.RecipeId == 0);
                            var deviceUnenrolled = notifications.Count(x => x.Type == TriggerType.DeviceDisabled);

                            AddNotificationItem(writer, "cid:discovered", "discovered", deviceDetected);
                            AddSpaceBetweenItem(writer);

                            AddNotificationItem(writer, "cid:enrolled", "enrolled", deviceEnrolled);
                            AddSpaceBetweenItem(writer, true);

                            AddNotificationItem(writer, "cid:unenrolled", "unenrolled", deviceUnenrolled , true);
                            EndNotificationContainerLine(writer);
                            break;
                        case NotificationReportType.Library:
                            AddNotificationContainerTitle(writer, "Library");
                            AddBlankLine(writer);
                            StartNotificationContainerLine(writer);

                            // Each Library figure counts a single trigger type.
                            var fileUploaded        = notifications.Count(x => x.Type == TriggerType.DeviceFileUploaded);
                            var templateCreated     = notifications.Count(x => x.Type == TriggerType.DeviceTemplateCreated);
                            var templateModified    = notifications.Count(x => x.Type == TriggerType.DeviceTemplateModified);

                            AddNotificationItem(writer, "cid:file", "files uploaded", fileUploaded);
                            AddSpaceBetweenItem(writer);

                            AddNotificationItem(writer, "cid:template", "templates created", templateCreated);
                            AddSpaceBetweenItem(writer, true);

                            // Reuses the cid:template image with a different label. The "Templates
                            // Modified" detail boxes below use the same image.
                            AddNotificationItem(writer, "cid:template", "templates changed", templateModified, true);
                            EndNotificationContainerLine(writer);
                             
                            // Adds one box per entry with a non-blank template name, three boxes
                            // per row. Nothing is written when no such entry exists.
                            AddNotificationDetailItems(writer, modifiedTemplates, "Templates Modified", "cid:template");
                            break;
                        case NotificationReportType.MonitoringRule:
                            // This section has only two count boxes and neither is passed
                            // lastItem, so both stay left-aligned and no 1-pixel gap is added.
                            AddNotificationContainerTitle(writer, "Monitoring " + premiumVersionString);
                            AddBlankLine(writer);
                            StartNotificationContainerLine(writer);

                            var monitoringRuleCreated   = notifications.Count(x => x.Type == TriggerType.RuleTriggerCreated);
                            var monitoringRuleModified  = notifications.Count(x => x.Type == TriggerType.RuleTriggerModified);

                            AddNotificationItem(writer, "cid:monitoring", "rules created", monitoringRuleCreated);
                            AddSpaceBetweenItem(writer);

                            AddNotificationItem(writer, "cid:monitoring", "rules modified", monitoringRuleModified);
                            EndNotificationContainerLine(writer);

                            AddNotificationDetailItems(writer, modifiedRules, "Rules Modified", "cid:monitoring");
                            break;
                        case NotificationReportType.AutomaticPolicy:
                            AddNotificationContainerTitle(writer, "Automatic Policy " + premiumVersionString);
                            AddBlankLine(writer);
                            StartNotificationContainerLine(writer);

                            var policyCreate   = notifications.Count(x => x.Type == TriggerType.RecipeCreated);
                            var policyModified = notifications.Count(x => x.Type == TriggerType.RecipeModified);
                            // A notification counts as a policy execution when it carries a
                            // non-zero RecipeId and has one of four trigger types. For example, a
                            // Scheduled notification with RecipeId 5 counts, and one with RecipeId
                            // 0 does not.
                            var policyUsed     = notifications.Count(x => 
                                x.RecipeId != 0 && 
                                (x.Type == TriggerType.Pulse || 
                                 x.Type == TriggerType.Scheduled || 
                                 x.Type == TriggerType.TaskPublished || 
                                 x.Type == TriggerType.MonitoringAlertRaised));

                            AddNotificationItem(writer, "cid:policy", "policies created", policyCreate);
                            AddSpaceBetweenItem(writer);

                            AddNotificationItem(writer, "cid:policy", "policies changed", policyModified);
                            AddSpaceBetweenItem(writer, true);

                            // policyUsed counts individual notifications, so a policy triggered
                            // three times adds 3.
                            AddNotificationItem(writer, "cid:policy", "policies executed", policyUsed, true);
                            EndNotificationContainerLine(writer);

                            // Two detail blocks may follow. Each gets its own heading and starts
                            // its own rows of boxes.
                            AddNotificationDetailItems(writer, modifiedAutomaticPolicies, "Policies Modified", "cid:policy");
                            AddNotificationDetailItems(writer, triggeredAutomaticPolicies, "Policies Executed", "cid:policy");
                            break;
                    }

                    // A spacer row after every section, including any enum value without a case.
                    AddBlankLine(writer);
                }

                // End of container
                EndNotificationsContentPanel(writer);
                // Added after the notifications panel is closed, so the pager is a row of the main
                // panel rather than of the notifications table.
                AddPager(writer, managerName, managerAddress);
                EndMainContentPanel(writer);

                // Closes the four elements opened by CreateWeeklyReport. An unbalanced helper call
                // earlier would shift which elements these end calls close.
                CloseWeeklyReport(writer);
            }


            // Read after the writer is disposed, so every write, including any flushed on
            // disposal, is in the buffer.
            return stringWriter.ToString();
        }

        /// <summary>
        /// Writes the footer row: a centered cell with a span holding "Sent by " followed by a link
        /// to managerAddress whose text is managerName. The padding, color, font and alignment
        /// styles land on the td because they are queued just before its RenderBeginTag.
        /// </summary>
        private static void AddPager(HtmlTextWriter writer, string managerName, string managerAddress) {
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "20px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "#666666");
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontFamily, "Segoe UI, Helvetica Neue, Arial, Verdana, Trebuchet MS, sans-serif");
            writer.AddStyleAttribute("letter-spacing", "1px");
            writer.AddStyleAttribute("text-transform", "capitalize");
            writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "20px");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.Write("Sent by ");
            writer.AddAttribute(HtmlTextWriterAttribute.Href, managerAddress);
            writer.AddStyleAttribute(HtmlTextWriterStyle.TextDecoration, "none");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "#666666");
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            writer.Write(managerName);
            // Closes in stack order: the anchor, the span, then the cell. The row is closed
            // separately after them.
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();

            writer.RenderEndTag();
        }

        /// <summary>
        /// Opens a row and a cell that hold one line of floated item tables.
        /// EndNotificationContainerLine closes both, so the two calls must be paired around the
        /// items.
        /// </summary>
        private static void StartNotificationContainerLine(HtmlTextWriter writer) {
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
        }

        /// <summary>
        /// Renders one box as a fixed-size table nested in a 30%-wide floating table. The box holds
        /// an image, a label and a value, separated by spacer rows of 20, 15, 15 and 20 pixels.
        /// lastItem aligns the outer table right instead of left, and textSize sets the value font,
        /// 26 by default. The method opens and closes the same six container elements, so it leaves
        /// the writer's stack as it found it.
        /// </summary>
        private static void AddNotificationItem(HtmlTextWriter writer, string image, string text, object data, bool lastItem = false, int textSize = 26)
        {
            // Table
            SetTableStyle(writer, true, lastItem);
            // Queued together with the SetTableStyle attributes. All of them are consumed by the
            // outer table tag.
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "30%");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");
            // mso-table-lspace and mso-table-rspace are Outlook-specific CSS properties. Setting
            // them to zero removes the horizontal spacing Outlook adds around tables.
            writer.AddStyleAttribute("mso-table-lspace", "0");
            writer.AddStyleAttribute("mso-table-rspace", "0");

            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
            
            // Table content
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            // Centers the inner box within the outer 30% cell.
            writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            // Container Table
            SetTableStyle(writer);
            writer.AddStyleAttribute("border", "1px solid rgb(79, 196, 160)");
            // Both the CSS width and the width attribute are set, so a client that honors only one
            // of them still sizes the box near 180 pixels.
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "180px  !important");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "rgb(255, 255, 255)");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "178");

            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tbody);

            // First space
            AddBlankLine(writer, 20);

            // Image
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "#666666");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            writer.AddAttribute(HtmlTextWriterAttribute.Src, image);
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "64x64x1");
            writer.AddAttribute(HtmlTextWriterAttribute.Height, "64");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "0");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Margin, "0");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "64");
            writer.AddStyleAttribute("border", "0");

            // For void tags such as img, the end call emits no closing markup but still pops the
            // writer's tag stack. That is why three end calls follow: image, cell, then row.
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();

            // space
            AddBlankLine(writer, 15);

            // Text title
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");

            SetTitleTextStyle(writer, 17);

            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write(text);
            writer.RenderEndTag();
            writer.RenderEndTag();

            // space
            AddBlankLine(writer, 15);

            // Text Data
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");

            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "rgb(102, 102, 102)");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "0px 10px");

            SetTitleTextStyle(writer, textSize);

            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            // The value is converted with the writer's format provider and HTML-encoded.
            // Convert.ToString turns null into an empty string, so a null value shows as an empty
            // cell, and an int such as 12 prints as "12".
            HttpUtility.HtmlEncode(Convert.ToString(data, writer.FormatProvider), writer);
            writer.RenderEndTag();
            writer.RenderEndTag();

            // space
            AddBlankLine(writer, 20);

            // end everything
            writer.RenderEndTag();
            // Together with the call just before, these end calls close the inner tbody and table,
            // then the outer cell, row, tbody and table.
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();

            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Lays out one box per entry whose key is not null, empty or whitespace, three boxes per
        /// row. Each box shows the count as its label, for example "4 time(s)", and the key as its
        /// value in 13-pixel text. If no entry survives the filter, nothing is written at all, not
        /// even the heading.
        /// </summary>
        private static void AddNotificationDetailItems(HtmlTextWriter writer, IList<KeyValuePair<string, int>> details, string title, string image)
        {
            var detailsToPrint = details.Where(x => !string.IsNullOrWhiteSpace(x.Key)).ToList();
            if (detailsToPrint.Count > 0)
            {
                AddBlankLine(writer, 20);
                AddNotificationDetailsContainerTitle(writer, title);
                AddBlankLine(writer, 10);

                var i = 0;
                foreach (var detailItem in detailsToPrint)
                {
                    // The third box of every row (i = 2, 5, 8, and so on) is right-aligned and
                    // closes the row. Every other box is followed by a 24-pixel gap.
                    var lastItem = ((i % 3) == (3 - 1));

                    if (i % 3 == 0)
                    {
                        StartNotificationContainerLine(writer);
                    }

                    // Image should be the same.
                    AddNotificationItem(writer, image, detailItem.Value + " time(s)", detailItem.Key, lastItem, 13);

                    if(lastItem == false)
                    {
                        AddSpaceBetweenItem(writer);
                    }
                    else
                    {
                        EndNotificationContainerLine(writer);
                    }

                    i++;
                }

                // Closes a partial last row. With 4 entries, i=0 opens a row, i=2 closes it, i=3
                // opens a second row, and the loop ends with i=4. Since 4 % 3 = 1, the second row
                // is closed here. With 3 entries, i ends at 3 and the row is already closed.
                if (i % 3 != 0)
                {
                    EndNotificationContainerLine(writer);
                }
            }
        }

        /// <summary>
        /// Closes the cell and then the row opened by StartNotificationContainerLine.
        /// </summary>
        private static void EndNotificationContainerLine(HtmlTextWriter writer) {
            writer.RenderEndTag();

            writer.RenderEndTag();
        }

        /// <summary>
        /// Opens a 100%-wide borderless table, its tbody and a row, then a centered cell that holds
        /// the rest of the report. CloseWeeklyReport closes these four elements.
        /// </summary>
        private static void CreateWeeklyReport(HtmlTextWriter writer) {
            // Container
            SetTableStyle(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
        }

        /// <summary>
        /// Opens the 700-wide light gray panel table and its tbody. The background style and the
        /// SetTableStyle attributes are all consumed by this table, and EndMainContentPanel closes
        /// both elements.
        /// </summary>
        private static void StartMainContentPanel(HtmlTextWriter writer) {
            writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "rgb(245, 245, 245)");
            SetTableStyle(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "700");

            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
        }

        /// <summary>
        /// Writes the logo row: a 330-wide image from cid:logo wrapped in a link to managerAddress.
        /// SetTableStyle is called before the row begins, so its border, cellpadding, cellspacing
        /// and align attributes are written on the tr.
        /// </summary>
        private static void AddLogoToWeeklyReport(HtmlTextWriter writer, string managerAddress) {
            // Logo
            SetTableStyle(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "20px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Margin, "0");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            writer.AddAttribute(HtmlTextWriterAttribute.Href, managerAddress);
            writer.RenderBeginTag(HtmlTextWriterTag.A);

            writer.AddAttribute(HtmlTextWriterAttribute.Src, "cid:logo");
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "logo");
            writer.AddAttribute(HtmlTextWriterAttribute.Height, "auto");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "330");
            writer.AddStyleAttribute("border", "0");

            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
            // The img end call pops the void tag. The next three close the anchor, the cell and
            // the row.
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes a centered title row: the title in 28-pixel text, then "From : " and "To : "
        /// lines with the dates in the current culture's long date pattern, so the time of day is
        /// not shown.
        /// </summary>
        private static void AddTitleToWeeklyReport(HtmlTextWriter writer, string title, DateTime from, DateTime to) {
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Height, "60");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "20px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontFamily, "Segoe UI, Helvetica Neue, Arial, Verdana, Trebuchet MS, sans-serif");
            writer.AddStyleAttribute("letter-spacing", "1px");
            writer.AddStyleAttribute("text-transform", "capitalize");
            writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "28px");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.Write(title);
            writer.RenderEndTag();
            // br is a void tag, so the following end call only pops it from the writer's stack.
            writer.RenderBeginTag(HtmlTextWriterTag.Br);
            writer.RenderEndTag();

            writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "20px");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            // Write with a format string fills {0} with the long date text.
            writer.Write("From : {0}", from.ToLongDateString());
            writer.RenderEndTag();
            writer.RenderBeginTag(HtmlTextWriterTag.Br);
            writer.RenderEndTag();

            writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "20px");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.Write("To : {0}", to.ToLongDateString());
            writer.RenderEndTag();

            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Opens a row and a centered cell with 30-pixel side padding in the main panel, then the
        /// 600-wide table whose tbody receives every section row. EndNotificationsContentPanel
        /// closes these four elements.
        /// </summary>
        private static void StartNotificationsContentPanel(HtmlTextWriter writer) {
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "0 30px");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            // Container
            SetTableStyle(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "600");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
        }

        /// <summary>
        /// Closes the tbody, table, cell and row opened by StartNotificationsContentPanel, in that
        /// order.
        /// </summary>
        private static void EndNotificationsContentPanel(HtmlTextWriter writer) {
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        private static void EndMainContentPanel(HtmlTextWriter writer) {
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        private static void CloseWeeklyReport(HtmlTextWriter writer) {
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes a one-row table used as a horizontal gap between boxes: 24 pixels wide normally,
        /// 1 when last is true, and 40 high. It is left-aligned like the boxes, so it floats beside
        /// them on the same line.
        /// </summary>
        private static void AddSpaceBetweenItem(HtmlTextWriter writer, bool last = false){
            string px = (!last ? "24" : "1");
            // Table
            SetTableStyle(writer, true);
            writer.AddAttribute(HtmlTextWriterAttribute.Width, px);

            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tbody);

            // Table content
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Width, px);
            writer.AddAttribute(HtmlTextWriterAttribute.Height, "40");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.RenderEndTag();
            writer.RenderEndTag();

            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Heading for a detail block in the 20-pixel title style. It sits in its own row of the
        /// notifications table.
        /// </summary>
        private static void AddNotificationDetailsContainerTitle(HtmlTextWriter writer, string title) {
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            SetTitleTextStyle(writer, 20);
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write(title);
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Section heading row in the 28-pixel title style. The border-bottom style is queued after
        /// the row tag opens, so it is applied to the cell together with the title style.
        /// </summary>
        private static void AddNotificationContainerTitle(HtmlTextWriter writer, string title) {
            // Title
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddStyleAttribute("border-bottom", "solid 1px lightblue");   // Seulement pour les containers de catégories
            SetTitleTextStyle(writer, 28);
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write(title);
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Emits an empty row whose single cell is height pixels high and 1 pixel wide. It serves
        /// as vertical spacing, 30 pixels by default.
        /// </summary>
        private static void AddBlankLine(HtmlTextWriter writer, int height = 30) {
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Height, string.Format("{0}", height));
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "1");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Queues font styles for the next tag only, so it must be called immediately before the
        /// RenderBeginTag it should affect. Line height is size plus 6, so size 17 gives 17px text
        /// on a 23px line.
        /// </summary>
        private static void SetTitleTextStyle(HtmlTextWriter writer, int size) {
            writer.AddStyleAttribute("line-height", string.Format("{0}px", size+6));
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, string.Format("{0}px", size));
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "600");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "#666666");
            writer.AddStyleAttribute(HtmlTextWriterStyle.FontFamily, "Segoe UI, Helvetica Neue, Arial, Verdana, Trebuchet MS, sans-serif");
            writer.AddStyleAttribute("letter-spacing", "1px");
            writer.AddStyleAttribute("text-transform", "capitalize");
        }

        /// <summary>
        /// Queues border, cellpadding and cellspacing of 0 plus an align attribute for the next
        /// tag. lastItem wins over leftAlign: (true, true) gives right, (true, false) gives left,
        /// and the defaults give center.
        /// </summary>
        private static void SetTableStyle(HtmlTextWriter writer, bool leftAlign = false, bool lastItem = false)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");

            if (lastItem)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Align, "right");
            }
            else 
            {
                if (leftAlign)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Align, "left");
                }
                else
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                }
            }
        }

        /// <summary>
        /// Writes one header cell with a blue background, gray border and white text. The title is
        /// written as given.
        /// </summary>
        private static void AddTableHeader(HtmlTextWriter writer, string title)
        {
            writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingTop, "11px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingBottom, "11px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#15c");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#ddd");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "white");
            writer.RenderBeginTag(HtmlTextWriterTag.Th);
            writer.Write(title);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes one bordered, centered data cell with HTML-encoded text. Any style a caller
        /// queued just before this call, such as the red color in GenerateTableForFailedTask, ends
        /// up on the same cell.
        /// </summary>
        private static void AddTableContent(HtmlTextWriter writer, string property)
        {
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
            writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#ddd");
            writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "8px");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            HttpUtility.HtmlEncode(property, writer);
            writer.RenderEndTag();
        }

        /// <summary>
        /// Builds an 80%-wide table with a conditions column, plus a result column when alert is
        /// given. Each condition not marked Removed gets one row. Its text cell appears only when a
        /// rule model is given and contains an expression with the same guid, and its result cell
        /// only when alert is given, so a condition matching neither leaves an empty row.
        /// </summary>
        public static string GenerateTableForConditionsTrigger(IList<ConditionTriggerPoco> list, MonitoringRulesModel monitoringRuleModelFromRule = null, MonitoringAlertPoco alert = null)
        {
            var stringWriter = new StringWriter();
            using (var writer = new HtmlTextWriter(stringWriter))
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "80%");
                writer.RenderBeginTag(HtmlTextWriterTag.Table);
                writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                AddTableHeader(writer, Localization.Instance["Monitoring_rule_edit_conditions"]);
                if (alert != null)
                {
                    AddTableHeader(writer, Localization.Instance["MonitoringAlertDetails_result"]);
                }
                // Closes the header row. The header is an ordinary row inside tbody, with no
                // thead.
                writer.RenderEndTag();

                // Shading alternates over rows actually written: the first non-removed condition
                // gets #f2f2f2, the next gets none, and so on. Removed conditions are skipped
                // before the flag changes, so they do not break the pattern.
                var even = true;

                foreach (ConditionTriggerPoco condition in list)
                {
                    if (condition.Removed)
                        continue;

                    if (even)
                    {
                        // The background style stays queued until the row tag below consumes it.
                        writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f2f2f2");
                        even = false;
                    }
                    else
                    {
                        even = true;
                    }

                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                    if (monitoringRuleModelFromRule != null)
                    {
                        // FirstOrDefault picks the first expression with a matching guid, so later
                        // duplicates are ignored.
                        var expression = monitoringRuleModelFromRule.expression.FirstOrDefault(x => x.guid == condition.Guid);
                        if (expression != null)
                        {
                            // Joins five expression fields with single spaces. An empty field
                            // still leaves its separating spaces in the text.
                            var textCondition = expression.beforeExpression + " " + expression.triggerExpression + " " + expression.paramValue + " " + expression.actionExpression + " "+ expression.actionExpressionMultipleCheck;
                            AddTableContent(writer, textCondition);
                        }
                    }

                    if (alert != null)
                    {
                        AddTableContent(writer, GetResultTrigger(condition, alert));
                    }

                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
                writer.RenderEndTag();
            }
            return stringWriter.ToString();
        }
        /// <summary>
        /// Returns the text of the last value of the first alert result whose condition guid
        /// matches, or an empty string. An empty string also results when there is no match or the
        /// list is empty.
        /// </summary>
        private static string GetResultTrigger(ConditionTriggerPoco condition, MonitoringAlertPoco alert)
        {
            string result = string.Empty;
            var alertResult = alert.AlertResults.FirstOrDefault(x => x.Result.ConditionTriggerGuid == condition.Guid);
            if (alertResult != null)
            {
                // Only a Result object that is a List<ResultValue>, or a subclass of it, passes
                // this check. An array or another collection type yields an empty string.
                if (alertResult.Result.Result is System.Collections.Generic.List<ResultValue> resultValues)
                {
                    var last = resultValues.LastOrDefault();
                    if (last != null)
                    {
                        result = last.Value.ToString();
                    }
                }
            }

            return result;
         }

        /// <summary>
        /// Returns a one-cell table styled as a button: the cell carries the border, background and
        /// padding, and it contains a bold link to incidentLink that shows linkText. The cell
        /// styles are queued after the row tag opens, so they land on the td, not the tr.
        /// </summary>
        public static string GenerateManagerLink(string incidentLink, string linkText)
        {
            var stringWriter = new StringWriter();

            using (var writer = new HtmlTextWriter(stringWriter))
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Table);
                writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "center");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "block");
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextDecoration, "none");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#c9ccd1");
                writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f6f7f8");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "7px 16px 11px 16px");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.AddAttribute(HtmlTextWriterAttribute.Href, incidentLink);
                writer.AddStyleAttribute(HtmlTextWriterStyle.TextDecoration, "none");
                writer.AddStyleAttribute(HtmlTextWriterStyle.FontFamily, " Helvetica Neue,Helvetica,Lucida Grande,tahoma,verdana,arial,sans-serif");
                writer.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "nowrap");
                writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "#525252");
                writer.AddStyleAttribute(HtmlTextWriterStyle.FontSize, "14px");
                writer.RenderBeginTag(HtmlTextWriterTag.A);
                writer.Write(linkText);
                // The five end calls close the anchor, cell, row, tbody and table.
                writer.RenderEndTag();
                writer.RenderEndTag();
                writer.RenderEndTag();
                writer.RenderEndTag();
                writer.RenderEndTag();
            }

            return stringWriter.ToString();
        }

        /// <summary>
        /// Builds an 80%-wide, two-column table of command names and result messages, one row per
        /// non-null response. Row shading alternates over written rows.
        /// </summary>
        internal static string GenerateTableForFailedTask(IList<CommandResponsePoco> responsesWithFailed)
        {
            var stringWriter = new StringWriter();
            using (var writer = new HtmlTextWriter(stringWriter))
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.BorderCollapse, "collapse");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "80%");
                writer.RenderBeginTag(HtmlTextWriterTag.Table);
                
                writer.RenderBeginTag(HtmlTextWriterTag.Tbody);
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                AddTableHeader(writer, Localization.Instance["Commands_command"]);
                AddTableHeader(writer, Localization.Instance["Commands_result"]);
                writer.RenderEndTag();

                var even = true;
                foreach (var response in responsesWithFailed)
                {
                    // Null entries are skipped without toggling the shading flag.
                    if (response != null)
                    {
                        if (even)
                        {
                            writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f2f2f2");
                            even = false;
                        }
                        else
                        {
                            even = true;
                        }

                        writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                        // Uses the command's own name when it is not null or empty. Otherwise it
                        // looks up a localized label keyed by the runtime type name of
                        // BinaryCommand.
                        var name = String.IsNullOrEmpty(response.Command.BinaryCommand.CommandName) ? Localization.Instance[response.Command.BinaryCommand.GetType().Name] : response.Command.BinaryCommand.CommandName;
                        AddTableContent(writer, name);
                        // Queued before AddTableContent, so only the result cell is red.
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "red");
                        // Prefers the result held by ResponseValue. When ResponseValue is null,
                        // the response's own Result goes to GetModelMessage instead.
                        var message = ManagerCommon.GetModelMessage(response.ResponseValue != null ? response.ResponseValue.GetResult() : response.Result);
                        AddTableContent(writer,  message);
                        writer.RenderEndTag();
                    }
                }
                writer.RenderEndTag();
                writer.RenderEndTag();
            }
            return stringWriter.ToString();
        }

        /// <summary>
        /// Maps a response state to a localized history label. Failed and Interrupted share one
        /// label. Unknown, and any state not listed, return an empty string.
        /// </summary>
        private static string GetStateString(ResponseState state) {
            string textState = string.Empty;
            switch (state) {
                case ResponseState.Failed:
                    textState = Localization.Instance["History_failed"];
                    break;

                case ResponseState.Received:
                    textState = Localization.Instance["History_published"];
                    break;

                case ResponseState.Processing:
                    textState = Localization.Instance["History_processing"];
                    break;

                case ResponseState.SucceedToWrite:
                    textState = Localization.Instance["Commands_write_success"];
                    break;

                case ResponseState.FailToWrite:
                    textState = Localization.Instance["Commands_write_failed"];
                    break;

                case ResponseState.Finish:
                    textState = Localization.Instance["History_completed"];
                    break;

                case ResponseState.Interrupted:
                    textState = Localization.Instance["History_failed"];
                    break;

                case ResponseState.Unknown:
                  break;

                case ResponseState.NotProcessed:
                    textState = Localization.Instance["Commands_ignored"];
                    break;
            }

            return textState;
        }

        //===============================
        //Incidents Block
        //===============================
        
        public static string BuildOnOffIncidentsBlock(IDictionary<string, List<OnOffIncidentItemViewModel>> incidents, bool isOpenedIncidents)
        {
            // Returns rows rather than a complete table. For each group key it writes a bold row
            // with the localized group label and the HTML-encoded key, then a row holding a nested
            // table with device, date and information for each incident. isOpenedIncidents
            // switches the date column between start and end dates, the date color between red and
            // green, and the information text. An empty dictionary gives an empty string.
            var stringWriter = new StringWriter();
            using (var writer = new HtmlTextWriter(stringWriter))
            {
                if (incidents.Any())
                {
                    foreach (var item in incidents)
                    {
                        writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "0");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                        writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                        writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingLeft, "15px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);
                        // The localized label and a space, followed by the encoded group key.
                        writer.Write(Localization.Instance["Mail_OnOffIncident_GroupScope"] + " ");
                        HttpUtility.HtmlEncode(item.Key, writer);
                        writer.RenderEndTag();
                        writer.RenderEndTag();
                        writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "0");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.TextAlign, "left");
                        writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "20px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.Margin, "0");
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);
                        writer.RenderBeginTag(HtmlTextWriterTag.Table);
                        writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                        writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);
                        writer.Write(Localization.Instance["Mail_Incident_Device"]);
                        writer.RenderEndTag();

                        writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingLeft, "15px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);
                        // The date column header names the start date for open incidents and the
                        // end date for closed ones.
                        writer.Write(isOpenedIncidents ? Localization.Instance["Mail_OnOffIncident_StartDate"] : Localization.Instance["Mail_OnOffIncident_EndDate"]);
                        writer.RenderEndTag();

                        writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingLeft, "15px");
                        writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                        writer.RenderBeginTag(HtmlTextWriterTag.Td);
                        writer.Write(Localization.Instance["Mail_OnOffIncident_Information"]);
                        writer.RenderEndTag();

                        // One row per incident, in the order of the group's list.
                        foreach (var incident in item.Value)
                        {
                            var deviceName = incident.DeviceName;
                            var information = string.Empty;
                            // For open incidents, the localized offline text receives LastPulse as
                            // its {0}.
                            if (isOpenedIncidents)
                            {
                                information = string.Format(Localization.Instance["Mail_OnOffIncident_Information_Offline"], incident.LastPulse);
                            }
                            else
                            {
                                // The order of these tests matters. When both reasons are
                                // DeviceNotResponding, this branch must catch the incident before
                                // the next branch, which checks only the closing reason. Any
                                // reason combination not listed leaves the information empty.
                                if (incident.OpeningReason == OnOffIncidentReason.DeviceNotResponding && incident.ClosingReason == OnOffIncidentReason.DeviceNotResponding)
                                {
                                    information = Localization.Instance["Mail_OnOffIncident_Information_OfflineEntirePeriod"];
                                }
                                else if (incident.ClosingReason == OnOffIncidentReason.DeviceNotResponding)
                                {
                                    information = Localization.Instance["Mail_OnOffIncident_Information_OfflineAtEndPeriod"];
                                }
                                else if (incident.OpeningReason == OnOffIncidentReason.DeviceResponding && incident.ClosingReason == OnOffIncidentReason.DeviceResponding)
                                {
                                    // Reached only when both reasons are DeviceResponding. For
                                    // example, device times of 10:00 and 12:30 give a 2 h 30 min
                                    // TimeSpan, which FormatDurationAsText turns into the text
                                    // placed in the message.
                                    information = string.Format(Localization.Instance["Mail_OnOffIncident_Information_OfflineDuring"], Miletia.Common.Utils.Utils.FormatDurationAsText(incident.EndDateOnDevice - incident.StartDateOnDevice));
                                }
                                else if (incident.ClosingReason == OnOffIncidentReason.DeviceResponding)
                                {
                                    information = Localization.Instance["Mail_OnOffIncident_Information_BackOnline"];
                                }
                                else if (incident.ClosingReason == OnOffIncidentReason.DeviceGroupChanged)
                                {
                                    information = Localization.Instance["Mail_OnOffIncident_Information_GroupChange"];
                                }
                            }
                            var dateInformation = string.Empty;
                            if (isOpenedIncidents)
                            {
                                dateInformation = incident.FormattedStartDate;

                                // If the dates are different in timezone, we add the device date after the dates
                                if (incident.StartDate.ToLocalTime() != incident.StartDateOnDevice)
                                {
                                    // Appends, in parentheses, the localized on-device label and
                                    // the view model's formatted device start date.
                                    dateInformation += " (" + Localization.Instance["Mail_Incident_OnDevice"] + " " + incident.FormattedStartDateOnDevice + ")";
                                }
                            }
                            else
                            {
                                dateInformation = incident.FormattedEndDate;

                                // If the dates are different in timezone, we add the device date after the dates
                                if (incident.EndDate.ToLocalTime() != incident.EndDateOnDevice)
                                {
                                    // Unlike the open case, the device end date uses a fixed
                                    // pattern here: two-digit day/month/year, then hour:minute in
                                    // 24-hour form.
                                    dateInformation += string.Format(" ({0} {1:dd/MM/yy - HH:mm})", Localization.Instance["Mail_Incident_OnDevice"], incident.EndDateOnDevice);
                                }
                            }
                            // Measured on device times, and written only for closed incidents.
                            var duration = incident.EndDateOnDevice.Subtract(incident.StartDateOnDevice);
                            var durationInformation = "(" + Localization.Instance["Mail_Incident_Duration"] + " ";
                            // Days != 0 means 24 hours or more. For example, 1 day 2 hours 5
                            // minutes gives "01d 02h 05m)", and 3 hours 4 minutes 5 seconds gives
                            // "03h 04m 05s)". The backslashes escape the literal letters and
                            // spaces in the TimeSpan custom format. The closing parenthesis
                            // matches the one opened in durationInformation.
                            durationInformation += (duration.Days != 0) ? string.Format("{0:dd\\d\\ hh\\h\\ mm\\m})", incident.EndDateOnDevice.Subtract(incident.StartDateOnDevice)) : string.Format("{0:hh\\h\\ mm\\m\\ ss\\s})", incident.EndDateOnDevice.Subtract(incident.StartDateOnDevice));
                            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            HttpUtility.HtmlEncode(deviceName, writer);
                            writer.RenderEndTag();

                            writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingLeft, "15px");
                            writer.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                            // The date cell is red for open incidents and green for closed ones.
                            writer.AddStyleAttribute(HtmlTextWriterStyle.Color, isOpenedIncidents ? "#dc3545" : "#28a745");

                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            // Open incidents show a single span. Closed ones show the date and the
                            // duration as two div lines in the same cell.
                            if (isOpenedIncidents)
                            {
                                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                                writer.Write(dateInformation);
                                writer.RenderEndTag();
                            }
                            else
                            {
                                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                                writer.Write(dateInformation);
                                writer.RenderEndTag();

                                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                                writer.Write(durationInformation);
                                writer.RenderEndTag();
                            }
                            writer.RenderEndTag();

                            writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingLeft, "15px");

                            writer.RenderBeginTag(HtmlTextWriterTag.Td);
                            // The information text chosen above, which may be empty.
                            writer.Write(information);
                            writer.RenderEndTag();
                            writer.RenderEndTag();
                        }

                        writer.RenderEndTag();
                        writer.RenderEndTag();
                        writer.RenderEndTag();
                    }
                }
            }
            return stringWriter.ToString();
        }
    
    }
}
