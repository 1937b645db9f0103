/*
 * Carries one notification's display text and its level string: INFO, WARNING or ERROR.
 */
using System;

namespace Guru.NotificationsUnleashed.Plugins.Model
{
    public class RecordNotification
    {
        public string Type { get; set; }
        public string Text { get; set; }
    }
}
