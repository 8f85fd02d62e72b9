/*
 * When a SystemWarningCreatedEvent is handled, appends one warning to its SystemWarnings list,
 * built from the licence message that the injected TestDataPlugin returns. Nothing is added when
 * that message is null or empty.
 */
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.TikTokShop
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _TestDataPlugin;

        public SystemWarningCreatedEventConsumer(TestDataPlugin TestDataPlugin)
        {
            _TestDataPlugin = TestDataPlugin;
        }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var message = await _TestDataPlugin.GetMessageAboutLicenceAsync();
            if (string.IsNullOrEmpty(message))
                return;

            // DontEncode set to true lets the text render without HTML encoding, and the text is
            // prefixed with PluginLog.SystemName.
            eventMessage.SystemWarnings.Add(new SystemWarningModel()
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = $"{PluginLog.SystemName} {message}",
                DontEncode = true,
            });
        }
    }
}
