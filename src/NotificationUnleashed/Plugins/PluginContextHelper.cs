/*
 * Wraps a plugin execution context to read attribute values. It prefers the values submitted in
 * the Target input parameter and falls back to the "Target" pre-entity image. Both properties look
 * the context up again on every access, and each is null when that entry is absent.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;

namespace Guru.NotificationUnleashed.Plugins
{
    internal class PluginContextHelper
    {
        private IPluginExecutionContext context;

        public PluginContextHelper(IPluginExecutionContext pluginContext)
        {
            context = pluginContext;
        }

        public Entity PreImage
        { 
            get
            {
                if (context.PreEntityImages.Contains("Target"))
                {
                    return context.PreEntityImages["Target"];
                }
                return null;
            }
        }

        public Entity Target
        { 
            get
            {
                if(context.InputParameters.Contains("Target"))
                {
                    return context.InputParameters["Target"] as Entity;
                }

                return null;
            }
        }

        /// <summary>
        /// Passing fromPre as true skips Target and reads only the pre-image. An attribute present
        /// in Target with a null value returns null without falling back. When neither entity has
        /// the attribute, the result is default(T), which is null for strings.
        /// </summary>
        public T GetAttributeValue<T>(string attributeName, bool fromPre = false)
        {
            if (Target != null)
            {
                if (Target.Attributes.Contains(attributeName) && !fromPre)
                { 
                    return Target.GetAttributeValue<T>(attributeName);
                }
            }

            if (PreImage != null)
            {
                if (PreImage.Attributes.Contains(attributeName))
                {
                    return PreImage.GetAttributeValue<T>(attributeName);
                }
            }

            return default(T);
        }
    }
}
