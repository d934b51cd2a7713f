/*
 * Holds one readout row: Id, names, class, card number, entry and readout times as longs, a result
 * string, and the child rows shown when the row is expanded. Name joins first and family name with
 * one space, so a null first name leaves a leading space.
 */
using System;
using System.Collections.Generic;

namespace MiniReader.Adapters
{
    public class ReadoutListItem
    {
        public string Name { get; private set; }
        public string FirstName { get; private set; }
        public string FamilyName { get; private set; }
        public string Class { get; private set; }
        public string Result { get; private set; }
        public string CardNumber { get; private set; }
        public long EntryTime { get; private set; }
        public long ReadoutTime { get; private set; }
        public Guid Id { get; private set; }

        /// <summary>
        /// True for a null child list as well as an empty one, so callers need no separate null
        /// check.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                if (Children == null)
                {
                    return true;
                }
                return Children.Count == 0;
            }
        }

        public List<ReadoutListSubitem> Children { get; private set; }

        public ReadoutListItem(string firstName, string familyName, string className, string cardNumber, long entryTime, long readoutTime, string resultString, Guid id, List<ReadoutListSubitem> children)
        {
            Name = firstName + " " + familyName;
            FirstName = firstName;
            FamilyName = familyName;
            Class = className;
            CardNumber = cardNumber;
            EntryTime = entryTime;
            ReadoutTime = readoutTime;
            Result = resultString;
            Id = id;
            Children = children;
        }
    }
}
