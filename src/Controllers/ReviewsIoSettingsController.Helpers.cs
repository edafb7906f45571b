/*
 * Private helpers shared by the controller's actions. They cover debug logging, licence and
 * bulk-upload notifications, enum dropdowns, reading widget zones from XML, the view path and
 * colour cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using MelveVo.Plugin.Misc.ReviewsIo.Domain;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.ReviewsIo.Controllers
{
    public partial class ReviewsIoSettingsController : BaseAdminController
    {
        /// <summary>
        /// Writes to _zendatraLogger only when _showDebugInfo is set; otherwise the message is
        /// dropped.
        /// </summary>
        private async Task LogDebugMessageAsync(string message)
        {
            if (!_showDebugInfo)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Shows the licence text as an error notification only when it is non-empty.
        /// </summary>
        private async Task ShowLicenceMessageAsync()
        {
            var result = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(result))
            {
                ShowErrorNotification(result, true);
            }
        }

        /// <summary>
        /// Turns bulk-upload counts into one notification built from localized resources under
        /// resourcePrefix. If nothing was found, a single warning is shown and the method returns.
        /// Otherwise the summary holds Uploaded and Found, then the failed count, the skipped
        /// count, the first error (or first warning when there are no errors) and a closing
        /// resource, each added only when it applies and joined by a fixed separator.
        /// </summary>
        private async Task ShowBulkUploadResultAsync(ReviewsIoBulkUploadResult uploadResult, string resourcePrefix)
        {
            if (uploadResult.Found == 0)
            {
                var message = await _localizationService.GetResourceAsync(resourcePrefix + "lIuUiC uKxYfArOa\u007f{ PjFu");
                ShowWarningNotification(message, true);
                return;
            }

            var text = string.Format(await _localizationService.GetResourceAsync(resourcePrefix + "kIg_rJ\\upX9W5Q1~\u007fq-nKsmm}"), uploadResult.Uploaded, uploadResult.Found);
            if (uploadResult.Failed > 0)
            {
                var str = await _localizationService.GetResourceAsync(resourcePrefix + "4Sy_xuipatP}p7;@");
                text = text + ":A\u007f" + string.Format(str, uploadResult.Failed);
            }

            if (uploadResult.Skipped > 0)
            {
                var str = await _localizationService.GetResourceAsync(resourcePrefix + "(Us_{qJz\\v_v,P");
                text = text + ":A\u007f" + string.Format(str, uploadResult.Skipped);
            }

            string firstMessage = uploadResult.Errors.FirstOrDefault() ?? uploadResult.Warnings.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstMessage))
            {
                text = text + ":A\u007f" + firstMessage;
            }

            if (uploadResult.Errors.Any() || uploadResult.Warnings.Any())
            {
                var str = await _localizationService.GetResourceAsync(resourcePrefix + "jJi{vJqu\u007fI}u~My");
                text = text + ":A\u007f" + str;
            }

            // Severity is picked from worst to best. Any error gives an error notification.
            // Warnings, or Uploaded being 0, give a warning. For example Found 4, Uploaded 0 with
            // no messages is a warning, and Found 4, Uploaded 4 with no messages is a success.
            if (uploadResult.Errors.Any())
            {
                ShowErrorNotification(text, true);
            }
            else if (uploadResult.Warnings.Any() || uploadResult.Uploaded == 0)
            {
                ShowWarningNotification(text, true);
            }
            else
            {
                ShowSuccessNotification(text, true);
            }
        }

        /// <summary>
        /// Produces one item per enum value in declaration order, with localized text and the enum
        /// name as Value. The item equal to selected is marked selected.
        /// </summary>
        private async Task<IList<SelectListItem>> GetEnumSelectListAsync<TEnum>(TEnum selected) where TEnum : struct, Enum
        {
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues<TEnum>())
            {
                var selectListItem = new SelectListItem();
                selectListItem.Text = await _localizationService.GetLocalizedEnumAsync(value);
                selectListItem.Value = value.ToString();
                selectListItem.Selected = value.Equals(selected);
                items.Add(selectListItem);
            }
            return items;
        }

        /// <summary>
        /// Collects every non-blank text node, trimmed, from the XML file under PluginLog.Folder,
        /// regardless of element names. XmlResolver is set to null so no external DTD or entity is
        /// fetched. Any exception is logged and the values gathered so far are returned.
        /// </summary>
        private async Task<IList<string>> ReadXmlTextValuesAsync(string filename)
        {
            var values = new List<string>();
            string filePath = _fileProvider.MapPath(PluginLog.Folder + filename);
            try
            {
                using (XmlTextReader xmlTextReader = new XmlTextReader(filePath))
                {
                    xmlTextReader.XmlResolver = null;
                    while (xmlTextReader.Read())
                    {
                        if (xmlTextReader.NodeType == XmlNodeType.Text && !string.IsNullOrWhiteSpace(xmlTextReader.Value))
                        {
                            values.Add(xmlTextReader.Value.Trim());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync(ex.Message, ex);
            }
            return values;
        }

        /// <summary>
        /// For example, the name "all" reads "/WidgetZones.all.xml" under the plugin folder.
        /// </summary>
        private Task<IList<string>> GetAvailableWidgetZonesAsync(string name)
        {
            return ReadXmlTextValuesAsync($"/WidgetZones.{name}.xml");
        }

        private async Task PrepareNotificationsAsync()
        {
            await ShowLicenceMessageAsync();
            await GetDebug();
        }

        private static string GetViewPath(string name)
        {
            return $"{PluginLog.Folder}/Views/{name}.cshtml";
        }

        /// <summary>
        /// Trims the input and tests it against hexColorRegex. A match is returned with a leading
        /// '#' added if it is missing; for example, a matching "1a1a5e" becomes "#1a1a5e", with its
        /// case kept. Anything that does not match is replaced by fallback.
        /// </summary>
        private static string SanitizeHexColor(string raw, string fallback)
        {
            var v = ParseTrimmedString(raw);
            return hexColorRegex.IsMatch(v) ? (v.StartsWith('#') ? v : "#" + v) : fallback;
        }
    }
}
