using System;
using System.Collections.Generic;
using System.Linq;

namespace VALNEVIK.Huxley.ServiceModel.Behavior
{
    /// <summary>
    /// The operations to delay and by how long.
    /// </summary>
    public class DelayBehaviorExtensionElement
    {
        public ISet<string> Operations { get; private set; }

        public TimeSpan Delay { get; private set; }

        /// <summary>
        /// Operation names are separated by commas or semicolons.
        /// </summary>
        public static DelayBehaviorExtensionElement CreateFromString(string operations, int delaySeconds)
        {
            return new DelayBehaviorExtensionElement
            {
                Operations = new HashSet<string>(
                    operations.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()),
                    StringComparer.OrdinalIgnoreCase),
                Delay = TimeSpan.FromSeconds(delaySeconds)
            };
        }
    }
}
