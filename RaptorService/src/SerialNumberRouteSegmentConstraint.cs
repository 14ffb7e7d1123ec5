/*
 * Nancy route constraint named serialnumber that accepts a URL segment of 7 to 23 characters and
 * passes it through unchanged; its characters are not checked.
 */
using Nancy.Routing.Constraints;

namespace RaptorService
{
    public class SerialNumberRouteSegmentConstraint : RouteSegmentConstraintBase<string>
    {
        public override string Name
        {
            get { return "serialnumber"; }
        }

        protected override bool TryMatch(string constraint, string segment, out string matchedValue)
        {
            // Example: a 6-character segment fails, 23 characters pass, 24 fail.
            if (segment.Length >= 7 && segment.Length < 24)
            {
                matchedValue = segment;
                return true;
            }
            matchedValue = null;
            return false;
        }
    }
}
