/*
 * Receives list item events from SharePoint, overriding the checked-in, added and adding handlers,
 * each with an empty body.
 */
using Microsoft.SharePoint;
using Catalyst.SharePoint.Utilities;

namespace Catalyst.SharePoint.Utilities
{
    class SharePointEvents : SPItemEventReceiver
    {
        public override void ItemCheckedIn(SPItemEventProperties properties)
        {

        }
        public override void ItemAdded(SPItemEventProperties properties)
        {

        }
        /// <summary>
        /// Runs before the item is saved, so leaving properties untouched lets the add proceed.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {

        }
    }
}
