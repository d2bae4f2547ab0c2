/*
 * A list type, plus a holder that pairs a Name with an FQN string.
 */
using System.Collections.Generic;

namespace Catalyst.SharePoint.Authentication
{
    public class HybridPropertyTypeCollection : List<HybridPropertyType>
    {
    }

    public class HybridPropertyType
    {
        public string Name { get; set; }
        public string FQN { get; set; }
    }

}
