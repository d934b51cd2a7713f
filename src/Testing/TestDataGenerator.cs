/*
 * Builds random and scripted orienteering test data against the event that EventManager currently
 * holds: classes with their courses and sections, entries, and SPORTident card readouts. Entry
 * creation draws a class from EventManager.EventRecord and derives punches from that class's
 * course. It inserts a card data record into EventDatabase right away, and leaves the entry itself
 * to be evaluated and then inserted by AddAndEvaluateTestEntry. Random names, card numbers and
 * control codes come from TestResources, and TestLogger times each step of RunTestScenario1.
 * Classes added in memory reach the database only when ClassCourseData is written with
 * UpdateEventRecord.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using MiniReader.Application.Event;
using MiniReader.Entities.Event;
using SPORTident;

namespace MiniReader.Testing
{
    internal class TestDataGenerator
    {
        private const string TAG = "TestData";

        /// <summary>
        /// One generator, created once when the class is first used and shared by every method
        /// here; TestResources keeps its own.
        /// </summary>
        private static Random _random = new Random();

        /// <summary>
        /// Adds one class, with its own course and course section, to the current event in memory
        /// only; the caller must write ClassCourseData to the database.
        /// </summary>
        public static void AddRandomClass()
        {
            // Takes the first free name in the sequence Class-1, Class-2, and so on: with Class-1
            // and Class-2 taken, the loop stops at Class-3.
            int newClassNumber = 1;
            string className = string.Format("Class-{0}", newClassNumber);
            while (EventManager.Classes.DoesClassNameAlreadyExist(className))
            {
                newClassNumber++;
                className = string.Format("Class-{0}", newClassNumber);
            }


            string[] controlCodes = TestResources.GetRandomControlCodes(3, 6);
            // Next(0, 10) > 5 holds for 6 to 9, so four draws in ten replace the short course of 3
            // to 5 controls with one of 6 to 39 controls; Random.Next excludes its upper bound.
            if (_random.Next(0, 10) > 5) controlCodes = TestResources.GetRandomControlCodes(6, 40);

            // Length scales with the control count and is rounded down to whole hundreds of metres
            // by integer division: 5 controls and a draw of 237 give 1185 / 100 * 100 = 1100.
            int length = _random.Next(100, 350) * controlCodes.Length / 100 * 100;
            // Climb is 10 to 14 metres per control, rounded down to tens: 7 controls and a draw of
            // 13 give 91 / 10 * 10 = 90.
            int climb = _random.Next(10, 15) * controlCodes.Length / 10 * 10;

            AddClassToEventRecord(EventManager.EventRecord, className, controlCodes, length, climb);
        }

        /// <summary>
        /// Makes sure a class exists before drawing one, so SelectRandomClassId has a real class to
        /// pick instead of falling back to the unassigned class id.
        /// </summary>
        public static Guid AddAndEvaluateRandomEntry()
        {
            // Make sure at least one class exists
            if (EventManager.EventRecord.ClassCourseData.Classes.Count == 0)
            {
                AddRandomClass();
                // A newly added class is persisted at once, stamped with the current UTC time, the
                // same way RunTestScenario1 writes its classes.
                EventManager.EventRecord.ClassCourseData.LastModification = DateTime.UtcNow;
                EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
            }

            // Add entry
            EntryRecord entryRecord = CreateRandomEntry();
            return AddAndEvaluateTestEntry(entryRecord);
        }

        /// <summary>
        /// Inserts a card readout that is linked to no entry and returns its id.
        /// </summary>
        public static Guid AddRandomCardDataRecord()
        {
            CardDataRecord cardDataRecord = CreateRandomCardDataRecord();
            EventDatabase.InsertCardDataRecord(cardDataRecord);
            return cardDataRecord.Id;
        }

        /// <summary>
        /// Builds the section, course and class chain: the course's default variant refers to the
        /// section by Id, the class refers to the course by Id, and each object is added to its
        /// dictionary under that Id. Dictionary.Add throws if an Id is already a key, so each call
        /// must work on fresh objects. Id numbers are set before the objects are added.
        /// </summary>
        public static Class AddClassToEventRecord(EventRecord record, string className, string[] controlCodes, int length, int climb)
        {
            CourseSection courseSection = new CourseSection
            {
                ControlCodes = controlCodes,
                LengthMeters = length,
                ClimbMeters = climb
            };

            Course course = new Course
            {
                Name = className,
                DefaultCourseVariant = new Course.CourseVariant(courseSection.Id)
            };

            Class eventClass = new Class
            {
                Name = className,
                CourseId = course.Id
            };

            record.ClassCourseData.SetCourseSectionIdNumber(courseSection);
            record.ClassCourseData.SetCourseIdNumber(course);
            record.ClassCourseData.SetClassIdNumber(eventClass);
            record.ClassCourseData.CourseSections.Add(courseSection.Id, courseSection);
            record.ClassCourseData.Courses.Add(course.Id, course);
            record.ClassCourseData.Classes.Add(eventClass.Id, eventClass);

            return eventClass;
        }

        /// <summary>
        /// Punches are generated from the given control codes and run time with random timing; the
        /// status is left as Auto so evaluation decides it.
        /// </summary>
        public static Guid AddAndEvaluateTestEntry(Guid classId, string cardNumber, string firstName, string familyName, string yearOfBirth, string club, uint[] controlCodes, TimeSpan runTime)
        {
            EntryRecord entryRecord = CreateTestEntry(classId, cardNumber, firstName, familyName, yearOfBirth, club, controlCodes, runTime, ResultStatus.Auto);
            return AddAndEvaluateTestEntry(entryRecord);
        }

        /// <summary>
        /// Uses a prepared card, such as one from CreateSportidentCard, so the punch times are
        /// exactly as given.
        /// </summary>
        public static Guid AddAndEvaluateTestEntry(Guid classId, string firstName, string familyName, string yearOfBirth, string club, SportidentCard card)
        {
            EntryRecord entryRecord = CreateTestEntry(classId, firstName, familyName, yearOfBirth, club, card);
            return AddAndEvaluateTestEntry(entryRecord);
        }

        /// <summary>
        /// DateTime.MinValue for clear, check, start or finish time leaves that punch unset. Those
        /// four punches get station codes 1, 2, 3 and 4. punchDateTimes is read by the same index
        /// as controlCodes, so it needs at least as many elements.
        /// </summary>
        public static SportidentCard CreateSportidentCard(string cardNumber,
            DateTime clearTime, DateTime checkTime, DateTime startTime,
            uint[] controlCodes, DateTime[] punchDateTimes, DateTime finishTime)
        {
            // Siid is set first because every punch created below copies it from the card.
            SportidentCard card = new SportidentCard
            {
                Siid = cardNumber,
                ReadoutDateTime = DateTime.Now
            };

            if (clearTime != DateTime.MinValue)
                card.ClearPunch = CreateCardPunchData(card, 1u, OperatingMode.Clear, clearTime);

            if (checkTime != DateTime.MinValue)
                card.CheckPunch = CreateCardPunchData(card, 2u, OperatingMode.Check, checkTime);

            if (startTime != DateTime.MinValue)
                card.StartPunch = CreateCardPunchData(card, 3u, OperatingMode.Start, startTime);

            if (finishTime != DateTime.MinValue)
                card.FinishPunch = CreateCardPunchData(card, 4u, OperatingMode.Finish, finishTime);

            card.ControlPunchList = new List<CardPunchData>();
            for (int i = 0; i < controlCodes.Length; i++)
            {
                CardPunchData cardPunch = CreateCardPunchData(card, controlCodes[i], OperatingMode.Control, punchDateTimes[i]);
                card.ControlPunchList.Add(cardPunch);
            }

            return card;
        }

        /// <summary>
        /// Reduces the punch to its time of day on a fixed date and keeps the weekday separately.
        /// The cast converts System.DayOfWeek to SPORTident.DayOfWeek by numeric value.
        /// </summary>
        public static CardPunchData CreateCardPunchData(SportidentCard card,
            uint codeNumber, OperatingMode operatingMode, DateTime punchDateTime)
        {
            // Store the day of week so it can be adjusted for SI card 5
            SPORTident.DayOfWeek dayOfWeek = (SPORTident.DayOfWeek)punchDateTime.DayOfWeek;
            // Only store the TimeOfDay part
            punchDateTime = new DateTime(2000, 1, 1, 0, 0, 0).Add(punchDateTime.TimeOfDay);

            // For SI card 5 the weekday is cleared and afternoon times wrap into 12-hour form:
            // 14:30 becomes 02:30, while 11:59 stays unchanged.
            if (card.CardType == CardType.SiCard5)
            {
                // Only SI card 8, 9, 10, 11, and pCard support the day of week.
                dayOfWeek = SPORTident.DayOfWeek.NotSet;
                // Any 24 hour times should be transformed into 12 hour time
                if (punchDateTime.TimeOfDay.Hours > 11)
                    punchDateTime = punchDateTime.AddHours(-12);

            }

            CardPunchData cardPunchData = new CardPunchData(codeNumber, operatingMode, card.Siid, punchDateTime)
            {
                ReadoutDateTime = DateTime.Now,
                DayOfWeek = dayOfWeek
            };

            return cardPunchData;
        }

        /// <summary>
        /// Times each stage of a full run on a new event: create and insert it, load it as the
        /// current event by Id, add and persist 5 classes, and build result lists. It then creates
        /// 100 entries (each inserting its card data), evaluates and inserts them, reads them back
        /// one by one and all at once, rebuilds result lists and logs the serialized size. The
        /// event must be inserted before LoadEvent can find it by Id.
        /// </summary>
        public static void RunTestScenario1(Context baseContext)
        {
            const int CLASS_COUNT = 5;
            const int ENTRY_COUNT = 100;

            // New empty test event
            TestLogger.ResetStopWatch1();
            EventRecord eventRecord = CreateTestEvent("Test Event", DateTime.Now);
            TestLogger.LogAndResetStopWatch1("New event created");

            // Insert new event in database
            EventDatabase.InsertEventRecord(eventRecord);
            TestLogger.LogAndResetStopWatch1("New event inserted");

            // Make that new test event the current event
            EventManager.LoadEvent(baseContext, eventRecord.Id);
            TestLogger.LogAndResetStopWatch1("New event loaded");

            // Add some classes
            for (int i = 0; i < CLASS_COUNT; i++)
            {
                AddRandomClass();
            }
            TestLogger.LogAndResetStopWatch1(string.Format("Added {0} random classes", CLASS_COUNT));

            // Write classes to database
            EventManager.EventRecord.ClassCourseData.LastModification = DateTime.UtcNow;
            EventDatabase.UpdateEventRecord(EventManager.EventRecord, EventDatabase.EventRecordUpdateType.ClassCourseData);
            TestLogger.LogAndResetStopWatch1(string.Format("Wrote {0} classes to database", CLASS_COUNT));

            // Create result lists for these new classes (after adding the new classes to current event record in database)
            EventManager.Results.UpdateResultLists();
            TestLogger.LogAndResetStopWatch1("Updated result lists");

            // Create some entries in memory
            EntryRecord[] entryRecords = new EntryRecord[ENTRY_COUNT];
            for (int i = 0; i < ENTRY_COUNT; i++)
            {
                entryRecords[i] = CreateRandomEntry();
            }
            TestLogger.LogAndResetStopWatch1(string.Format("Created {0} entries", ENTRY_COUNT));

            // Evaluate the entries in memory
            for (int i = 0; i < ENTRY_COUNT; i++)
            {
                EventManager.Evaluation.EvaluateIndividualResult(entryRecords[i]);
            }
            TestLogger.LogAndResetStopWatch1(string.Format("Evaluated {0} entries", ENTRY_COUNT));

            // Write the newly created entries to the database
            for (int i = 0; i < ENTRY_COUNT; i++)
            {
                EventDatabase.InsertEntryRecord(entryRecords[i]);
            }
            TestLogger.LogAndResetStopWatch1(string.Format("Wrote {0} entries to database", ENTRY_COUNT));

            // Load all entries from database again
            foreach (EntryRecord record in entryRecords)
            {
                // Each lookup is performed so that the individual read time is measured below.
                EntryRecord copy = EventDatabase.GetEntryRecord(record.Id, false);
            }
            TestLogger.LogAndResetStopWatch1(string.Format("Loaded {0} entries from database (individually)", ENTRY_COUNT));

            // Load all entries from database again
            List<EntryRecord> copyList = EventDatabase.GetAllEntryRecords(eventRecord.Id);
            TestLogger.LogAndResetStopWatch1(string.Format("Loaded {0} entries from database (all at once)", ENTRY_COUNT));

            // Create result lists for the new entries (the current event record in memory does not have these entries in its entry record list)
            EventManager.Results.UpdateResultLists();
            TestLogger.LogAndResetStopWatch1("Updated result lists");

            // Just for curiosity, calculate a rough estimate of memory used by all event records
            TestLogger.LogSizeOfSerializedObject(copyList, string.Format("Rough estimate for memory size of {0} entries", ENTRY_COUNT));
        }

        /// <summary>
        /// Returns a competitor record with a random name, card number, club and birth year; it is
        /// not stored anywhere here.
        /// </summary>
        public static CompetitorRecord CreateRandomCompetitor()
        {
            string firstName = TestResources.GetRandomFirstName();
            string familyName = TestResources.GetRandomFamilyName();
            string cardNumber = TestResources.GetRandomCardNumber();
            string club = TestResources.GetRandomClub();
            string yearOfBirth = TestResources.GetRandomYearOfBirth();
            TimeSpan runTime = TestResources.GetRandomRunTime(30, 120);

            var competitorRecord = new CompetitorRecord
            {
                CardNumber = cardNumber,
                FirstName = firstName,
                FamilyName = familyName,
                PersonalData = new CompetitorPersonalData
                {
                    Organisation = club,
                    YearOfBirth = yearOfBirth
                }
            };

            return competitorRecord;
        }

        /// <summary>
        /// Same as CreateRandomCompetitor, but the card number is the caller's.
        /// </summary>
        public static CompetitorRecord CreateRandomCompetitorWithFixSICard(string cardNumber)
        { 
            string firstName = TestResources.GetRandomFirstName();
            string familyName = TestResources.GetRandomFamilyName();
            string club = TestResources.GetRandomClub();
            string yearOfBirth = TestResources.GetRandomYearOfBirth();
            TimeSpan runTime = TestResources.GetRandomRunTime(30, 120);

            var competitorRecord = new CompetitorRecord
            {
                CardNumber = cardNumber,
                FirstName = firstName,
                FamilyName = familyName,
                PersonalData = new CompetitorPersonalData
                {
                    Organisation = club,
                    YearOfBirth = yearOfBirth
                }
            };

            return competitorRecord;
        }



        /// <summary>
        /// The event name gets the start date appended in year-month-day form after a space;
        /// location fills RaceData.Location and ClassCourseData starts empty.
        /// </summary>
        private static EventRecord CreateTestEvent(string name,
            DateTime startDate, string location = "", string map = "",
            string organizer = "")
        {
            EventRecord record = new EventRecord
            {
                Name = name + " " + string.Format("{0:yyyy-MM-dd}", startDate),
                StartDate = startDate,
                RaceData = new RaceData
                {
                    Location = location,
                },
                ClassCourseData = new ClassCourseData(),
            };

            return record;
        }

        /// <summary>
        /// Picks a class, then derives punches from the first section of that class's default
        /// course variant. When the variant has no section ids, the control list is empty but not
        /// null, so a readout with only start and finish punches is still created.
        /// </summary>
        private static EntryRecord CreateRandomEntry()
        {
            // Select random class
            Guid classId = SelectRandomClassId();

            Guid courseId = EventManager.EventRecord.ClassCourseData.Classes[classId].CourseId;

            string cardNumber = TestResources.GetRandomCardNumber();
            string firstName = TestResources.GetRandomFirstName();
            string familyName = TestResources.GetRandomFamilyName();
            string yearOfBirth = TestResources.GetRandomYearOfBirth();
            string club = TestResources.GetRandomClub();
            TimeSpan runTime = TestResources.GetRandomRunTime(30, 120);

            // Select random control codes (with occasional punching errors)
            uint[] controlCodes = new uint[0];
            if (EventManager.EventRecord.ClassCourseData.Courses[courseId].DefaultCourseVariant.SectionIds != null)
            {
                Guid sectionId = EventManager.EventRecord.ClassCourseData.Courses[courseId].DefaultCourseVariant.SectionIds[0];
                controlCodes = GetCompetitorControlCodes(EventManager.EventRecord.ClassCourseData.CourseSections[sectionId].ControlCodes);
            }

            // Select random run status (with higher probability for OK status)
            bool hasPunchTimes = _random.Next(0, 10) < 8;
            ResultStatus status = ResultStatus.Auto;

            // Eight draws in ten get a card readout. Of those, values 0 to 3 out of 50 each force
            // one status (1 in 50 each, 4 in 50 in total); the other 46 leave Auto so evaluation
            // decides.
            if (hasPunchTimes)
            {
                switch (_random.Next(0, 50))
                {
                    case 0:
                        status = ResultStatus.DidNotFinish;
                        break;
                    case 1:
                        status = ResultStatus.Disqualified;
                        break;
                    case 2:
                        status = ResultStatus.NotCompeting;
                        break;
                    case 3:
                        status = ResultStatus.SportingWithdrawal;
                        break;
                }
                return CreateTestEntry(classId, cardNumber, firstName, familyName, yearOfBirth, club, controlCodes, runTime, status);
            }
            else
            {
                // Without a readout no card data is created; 4 in 10 of these are marked
                // DidNotStart and the rest stay Auto.
                if (_random.Next(0, 10) < 4) status = ResultStatus.DidNotStart;
                return CreateTestEntry(classId, cardNumber, firstName, familyName, yearOfBirth, club, null, TimeSpan.Zero, status);
            }
        }

        /// <summary>
        /// Inserts the card data record into the database at once but only builds the entry; the
        /// caller evaluates and inserts it. PersonalData and ResultData are filled through nested
        /// initializers without new, which set properties on instances the EntryRecord already
        /// holds. A null controlCodes means no readout at all, unlike an empty array.
        /// </summary>
        private static EntryRecord CreateTestEntry(Guid classId, string cardNumber, string firstName, string familyName, string yearOfBirth, string club, uint[] controlCodes = null, TimeSpan runTime = new TimeSpan(), ResultStatus resultStatusOverride = ResultStatus.Auto)
        {
            EntryRecord entryRecord = new EntryRecord
            {
                EventId = EventManager.EventId,
                FirstName = firstName,
                FamilyName = familyName,
                ClassId = classId,
                PersonalData =
                {
                    YearOfBirth = yearOfBirth,
                    Organisation = club
                },
                CardNumber = cardNumber,
                Type = EntryRecord.EntryRecordType.Single
            };

            if (controlCodes != null)
            {
                CardDataRecord cardDataRecord = CreateRandomCardDataRecord(firstName, familyName, cardNumber, controlCodes, runTime);
                EventDatabase.InsertCardDataRecord(cardDataRecord);
                entryRecord.ResultData.CardDataRecordId = cardDataRecord.Id;
            }

            entryRecord.ResultData.ResultStatusOverride = resultStatusOverride;
            return entryRecord;
        }

        /// <summary>
        /// The card number comes from the card's Siid rather than a parameter, and the card data
        /// record is inserted before its id is linked to the entry.
        /// </summary>
        private static EntryRecord CreateTestEntry(Guid classId, string firstName, string familyName, string yearOfBirth, string club, SportidentCard card)
        {

            EntryRecord entryRecord = new EntryRecord
            {
                EventId = EventManager.EventId,
                FirstName = firstName,
                FamilyName = familyName,
                ClassId = classId,
                PersonalData =
                {
                    YearOfBirth = yearOfBirth
                }
            };

            var cardDataRecord = new CardDataRecord
            {
                EventId = EventManager.EventId,
                RawCardData = new CardData
                {
                    SportidentCard = card
                }
                
            };



            entryRecord.CardNumber = cardDataRecord.RawCardData.SportidentCard.Siid;
            entryRecord.PersonalData.Organisation = club;
            entryRecord.Type = EntryRecord.EntryRecordType.Single;

            EventDatabase.InsertCardDataRecord(cardDataRecord);
            entryRecord.ResultData.CardDataRecordId = cardDataRecord.Id;

            return entryRecord;
        }

        /// <summary>
        /// Codes are parsed from the decimal strings that TestResources returns; the readout is
        /// tied to no course and holds 3 to 9 control punches.
        /// </summary>
        private static CardDataRecord CreateRandomCardDataRecord()
        {
            string firstName = TestResources.GetRandomFirstName();
            string familyName = TestResources.GetRandomFamilyName();
            string cardNumber = TestResources.GetRandomCardNumber();
            string[] controlCodes = TestResources.GetRandomControlCodes(3, 10);
            uint[] controlCodesUint = new uint[controlCodes.Length];
            for (int i = 0; i < controlCodes.Length; i++) controlCodesUint[i] = UInt32.Parse(controlCodes[i]);
            TimeSpan runTime = TestResources.GetRandomRunTime(30, 120);
            return CreateRandomCardDataRecord(firstName, familyName, cardNumber, controlCodesUint, runTime);
        }

        private static CardDataRecord CreateRandomCardDataRecord(string firstName, string familyName, string cardNumber, uint[] controlCodes, TimeSpan runTime)
        {
            // All times count from zero, the start punch: now minus the run time minus up to 2 h
            // 59 min 59 s of random idle time, so the finish lies between now and about three
            // hours earlier.
            DateTime zero = DateTime.Now - runTime - new TimeSpan(0,_random.Next(0,180), _random.Next(0,60));

            CardData cardData = new CardData
            {
                SportidentCard = new SportidentCard
                {
                    Siid = cardNumber,
                    ReadoutDateTime = DateTime.Now,
                    StartPunch = new CardPunchData(3u, OperatingMode.Start, cardNumber, zero),
                    FinishPunch = new CardPunchData(4u, OperatingMode.Finish, cardNumber, zero + runTime)
                }
            };

            cardData.SportidentCard.StartPunch.ReadoutDateTime = DateTime.Now;
            cardData.SportidentCard.FinishPunch.ReadoutDateTime = DateTime.Now;



            // Seven draws in ten store the runner's name in the card's personal data.
            if (_random.Next(0,10) < 7) {
                cardData.SportidentCard.PersonalData.FirstName = firstName;
                cardData.SportidentCard.PersonalData.LastName = familyName;
            }

            cardData.SportidentCard.ControlPunchList = new List<CardPunchData>();
            // The run time is split into one more leg than there are controls: 3600 s with 5
            // controls gives 600 s per leg.
            int break_between_controls = (int)(runTime.TotalSeconds / (controlCodes.Length + 1)); // Add runners break between controls
            int cumulative_break = 0;
            bool dns = (_random.Next(0, 100) > 95); // 5% is not at the start
            bool dnf = (_random.Next(0, 100) > 95); // 5% did not finish

            for (int i = 0; i < controlCodes.Length; i++)
            {
                // Each leg adds between half a leg and just under one and a half legs (300 to 899
                // s in that example), so the cumulative time grows by about one leg on average.
                cumulative_break += (break_between_controls / 2) + _random.Next(0, break_between_controls);
                int DelayInSeconds = 0;

                // Extra delay is most likely at the last control
                if ((i == controlCodes.Length - 1 && _random.Next(0, 20) > 18)  // 5% chance for a delay at the last control
                    || _random.Next(0, 40) > 38)                                // 2.5% chance for a delay (longer break) at any control
                {
                    // Competitor took longer to reach the control
                    DelayInSeconds = _random.Next(break_between_controls, break_between_controls * 2); 
                }


                // The delay applies to this punch only; it is not added to cumulative_break, so
                // later punches keep their times.
                DateTime punchTimeWithDelayOptional = zero + new TimeSpan(0, 0, DelayInSeconds) + new TimeSpan(0, 0, cumulative_break);
                CardPunchData punchData = new CardPunchData(controlCodes[i], OperatingMode.Control, cardNumber, punchTimeWithDelayOptional);
                
                // DateTime.MinValue marks a control punch without a time. With dns every control
                // is blanked, while dnf blanks controls only from index 30 onward, so courses with
                // 30 or fewer controls keep all their times. Start and finish punches stay set in
                // both cases.
                if (dns || (dnf && i >= 30)) //DNF after 30th control when controlCodes size >30
                    punchData = new CardPunchData(controlCodes[i], OperatingMode.Control, cardNumber, DateTime.MinValue);

                punchData.ReadoutDateTime = DateTime.Now;

                cardData.SportidentCard.ControlPunchList.Add(punchData);
            }

            return new CardDataRecord
            {
                EventId = EventManager.EventId,
                RawCardData = cardData,
            };
        }

        /// <summary>
        /// Evaluation runs before insertion so the stored entry already carries its result.
        /// </summary>
        private static Guid AddAndEvaluateTestEntry(EntryRecord entryRecord)
        {
            EventManager.Evaluation.EvaluateIndividualResult(entryRecord);

            EventDatabase.InsertEntryRecord(entryRecord);

            return entryRecord.Id;
        }

        /// <summary>
        /// Returns the unassigned class id when no class exists. With more than one class it draws
        /// again until the pick is not the unassigned class; with exactly one class that class is
        /// returned whatever it is. The key list is rebuilt on every draw.
        /// </summary>
        private static Guid SelectRandomClassId()
        {
            // Do not return the Unassigned class if other classes have been defined as well
            if (EventManager.EventRecord.ClassCourseData.Classes.Count == 0) return Class.UNASSIGNED_CLASS_ID;
            int index = _random.Next(0, EventManager.EventRecord.ClassCourseData.Classes.Count);
            Guid classId = new List<Guid>(EventManager.EventRecord.ClassCourseData.Classes.Keys)[index];
            if (EventManager.EventRecord.ClassCourseData.Classes.Count > 1)
            {
                while (classId == Class.UNASSIGNED_CLASS_ID)
                {
                    index = _random.Next(0, EventManager.EventRecord.ClassCourseData.Classes.Count);
                    classId = new List<Guid>(EventManager.EventRecord.ClassCourseData.Classes.Keys)[index];
                }
            }
            return classId;
        }

        /// <summary>
        /// Turns the course's control codes into a punch sequence with rare errors. Each control is
        /// dropped with a chance of 1 in 200, preceded by a false punch of code 31 to 119 with 1 in
        /// 100, and repeated with 1 in 100; a false punch may be appended at the end with 1 in 300.
        /// A course 31, 45 usually gives 31, 45, but may give 31, 77, 45 or 31, 45, 45.
        /// UInt32.Parse throws on codes that are not plain numbers.
        /// </summary>
        private static uint[] GetCompetitorControlCodes(string[] controlCodes)
        {
            List<uint> result = new List<uint>();

            foreach (string s in controlCodes)
            {
                // 0.5%-chance of omitting a control
                if (_random.Next(0, 200) != 1) 
                {
                    // 1%-chance of a false punch
                    if (_random.Next(0, 100) == 1)
                    {
                        result.Add((uint)_random.Next(31, 120));
                    }

                    // Followed by correct punch
                    result.Add(UInt32.Parse(s));

                    // 1%-chance of repunching a control
                    if (_random.Next(0, 100) == 1) result.Add(UInt32.Parse(s));
                }
            }

            // Small chance of an additional false punch at the end
            if (_random.Next(0, 300) == 1) result.Add((uint) _random.Next(31, 120));

            return result.ToArray();
        }
    }
}
