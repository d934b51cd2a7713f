/*
 * Holds one registration row for ExpandableRegistrationAdapter: Id, names, class, card number,
 * entry and readout times, and child rows. Name, which the adapter shows and searches, is the
 * first and family name joined by one space, so it is never empty. IsEmpty treats a null child
 * list the same as an empty one.
 */
using System;
using System.Collections.Generic;

namespace MiniReader.Adapters
{
    public class RegistrationListItem
    {
        public string Name { get; private set; }
        public string FirstName { get; private set; }
        public string FamilyName { get; private set; }
        public string Class { get; private set; }
        public string CardNumber { get; private set; }
        public long EntryTime { get; private set; }
        public long ReadoutTime { get; private set; }
        public Guid Id { get; private set; }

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

        public List<RegistrationListSubitem> Children { get; private set; }

        public RegistrationListItem(string firstName, string familyName, string className, string cardNumber, long entryTime, long readoutTime, Guid id, List<RegistrationListSubitem> children)
        {
            Name = firstName + " " + familyName;
            FirstName = firstName;
            FamilyName = familyName;
            Class = className;
            CardNumber = cardNumber;
            EntryTime = entryTime;
            ReadoutTime = readoutTime;
            Id = id;
            Children = children;
        }
    }
}
