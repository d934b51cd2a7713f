/*
 * Holds one results group: the class label, the length and climb text, the competitor counts, the
 * Id sent with button events, and the list of child rows. All of these are set once in the
 * constructor.
 */
using System;
using System.Collections.Generic;

namespace MiniReader.Adapters
{
    // Represents a class name and statistics (parent)
    public class ResultsListItem
    {
        // Defines the parent
        public string Class { get; private set; }
        public string LengthAndClimb { get; private set; }
        public string CompetitorsAndFinishers { get; private set; }
        public Guid Id { get; private set; }

        /// <summary>
        /// A null Children list counts as empty as well as a list with zero entries.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (Children == null) return true;
                return Children.Count == 0;
            }
        }


        // Essentially our child list/object
        public List<ResultsListSubitem> Children { get; private set; }        

        public ResultsListItem(string className, string lengthAndClimb, string competitorsAndFinishers, Guid id, List<ResultsListSubitem> children)
        {
            Class = className;
            LengthAndClimb = lengthAndClimb;
            CompetitorsAndFinishers = competitorsAndFinishers;
            Id = id;
            Children = children;
        }

    }
}
