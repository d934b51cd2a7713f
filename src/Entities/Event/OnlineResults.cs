/*
 * Converts an event record and its per-class result lists into a single center.Results message.
 * GetResults runs a fixed order of steps: it creates the header, adds maps and every known
 * control, and then, for each eligible class, adds the class, course and section definitions, each
 * competitor's entry and section results, and the linked result list. The steps share state:
 * _controlKeys maps control codes to message keys, so sections and results name each control by
 * the same number, and two counters hand out keys for non-numeric controls and for sections. An
 * instance is single-use, and a second GetResults call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiniReader.Helpers;

namespace MiniReader.Entities.Event
{
    class OnlineResults
    {
        public const string TAG = nameof(OnlineResults);

        private const uint RESULTS_FILE_FORMAT_VERSION = 1;
        /// <summary>
        /// Non-numeric control codes, including the Start and Finish placeholders, get keys
        /// counting up from this value, while numeric codes use their own value as key.
        /// </summary>
        private const uint SPECIAL_CONTROLS_FIRST_KEY = 1000000;

        private EventRecord _eventRecord;
        private Dictionary<Guid, ResultList> _resultLists;
        /// <summary>
        /// Maps each control code to its message key and is filled only through
        /// AddControlDefinition. Dictionary.Add throws on a repeated code, which is why
        /// AddControlDefinitionAndGetKey looks the code up first.
        /// </summary>
        private Dictionary<string, uint> _controlKeys = new Dictionary<string, uint>();
        private center.Results _results;
        private uint _nextSpecialControlKey = SPECIAL_CONTROLS_FIRST_KEY;
        /// <summary>
        /// Section keys are global across all courses: they start at 1 and are never handed out
        /// twice within one run.
        /// </summary>
        private uint _nextSectionKey = 1;

        public OnlineResults(EventRecord eventRecord, Dictionary<Guid, ResultList> resultLists)
        {
            _eventRecord = eventRecord;
            _resultLists = resultLists;
        }

        public center.Results GetResults()
        {
            // _results also marks the instance as used, since the key map and counters are never
            // reset and a second run would collide with the first run's keys.
            if (_results != null) { throw new InvalidOperationException("This method may only be called once."); }

            _results = CreateResultsObject();

            // Maps and controls must go in first: AddCourseDefinition reads the map count to pick
            // a default map, and the section builders look up control keys registered here.
            AddMapDefinitions();
            AddControlDefinitions();

            foreach (var cls in _eventRecord.ClassCourseData.Classes.Values)
            {
                // A class is exported only if it is assigned, has a result list, and its course
                // exists with a default variant; any other class is left out of the message.
                if (cls.Id != Class.UNASSIGNED_CLASS_ID
                    && _resultLists.TryGetValue(cls.Id, out var resultList)
                    && _eventRecord.ClassCourseData.Courses.TryGetValue(cls.CourseId, out var course)
                    && course.DefaultCourseVariant != null)
                {
                    // Classes that share a course get the same section keys back, so all their
                    // results refer to one set of sections.
                    uint[] sectionKeys = AddClassAndCourseDefinition(cls, resultList.CourseControlCodes);

                    foreach (var resultListItem in resultList.ResultListItems)
                    {
                        var entry = resultListItem.EntryRecord;
                        AddEntry(entry, cls);
                        AddIndividualResult(entry, course.DefaultCourseVariant, sectionKeys);
                    }

                    AddResultList(resultList);
                }
            }

            return _results;
        }

        private center.Results CreateResultsObject()
        {
            // Event dates are written as ISO date strings from TimeHelper, and both Unix
            // timestamps are the helper's value multiplied by 1000.
            var results = new center.Results
            {
                fileFormat = RESULTS_FILE_FORMAT_VERSION,
                revision = 0,
                isDiff = false,
                eventDefinition = new center.EventDefinition
                {
                    eventInfo = new center.EventInfo
                    {
                        name = _eventRecord.Name,
                        location = _eventRecord.RaceData.Location,
                        startDate = TimeHelper.GetIsoDateString(_eventRecord.StartDate),
                        endDate = TimeHelper.GetIsoDateString(_eventRecord.EndDate),
                        zeroTimeUnix = TimeHelper.GetUnixTimeFromDateTimeAsUlong(_eventRecord.RaceData.ZeroTime) * 1000,
                        timeFormat = "h:mm:ss",
                        timeFieldMultiplier = 1,
                        speedUnit = center.EventInfo.SpeedUnit.Kmph
                    }
                },
                createdTimeUnix = TimeHelper.GetUtcUnixTimeFromDateTimeAsUlong(DateTime.Now) * 1000
            };

            return results;
        }

        private void AddMapDefinitions()
        {
            // coursesRevisionId is set only for imported courses and otherwise stays unset.
            if (_eventRecord.ClassCourseData.HasImportedCourses)
            {
                _results.eventDefinition.coursesRevisionId = _eventRecord.ClassCourseData.ImportedIndexRevisionId;
            }

            foreach (var map in _eventRecord.ClassCourseData.Maps.Values)
            {
                // Maps are keyed by their numeric id, and a missing corner comes through as null
                // coordinates.
                _results.eventDefinition.maps.Add((uint)map.MapIdNumber, new center.MapDefinition
                {
                    name = map.Name,
                    widthMm = map.WidthMm,
                    heightMm = map.HeightMm,
                    topLeft = GetCoordinates(map.TopLeft),
                    topRight = GetCoordinates(map.TopRight),
                    bottomLeft = GetCoordinates(map.BottomLeft),
                    bottomRight = GetCoordinates(map.BottomRight),
                    fileName = map.FileName
                });
            }
        }

        /// <summary>
        /// Returns null for a null point instead of throwing, so optional corners and control
        /// positions can stay empty.
        /// </summary>
        private center.Coordinates GetCoordinates(Coordinates coordinates)
        {
            if (coordinates != null)
            {
                return new center.Coordinates()
                {
                    lat = coordinates.Lat,
                    lng = coordinates.Lng
                };
            }
            return null;
        }

        private void AddControlDefinitions()
        {
            // Without a control table, controls are created later on demand by
            // AddControlDefinitionAndGetKey, and they have no coordinates.
            if (_eventRecord.ClassCourseData.Controls == null) return;

            foreach (var control in _eventRecord.ClassCourseData.Controls)
            {
                center.ControlDefinition controlDefinition = new center.ControlDefinition
                {
                    coordinates = GetCoordinates(control.Value.Coordinates)
                };

                uint controlKey;

                // A numeric code such as "31" becomes key 31 and is also listed as its internal
                // code number. AddIndividualResult relies on this when it compares a parsed punch
                // code with a section's toControl.
                if (uint.TryParse(control.Key, out var numericCode))
                {
                    controlKey = numericCode;
                    controlDefinition.internalCodeNumbers = new uint[] { numericCode };
                }
                else
                {
                    // A non-numeric code takes the next special key and gets no internal code
                    // number.
                    controlKey = _nextSpecialControlKey++;
                }

                AddControlDefinition(control.Key, controlKey, controlDefinition);
            }
        }

        /// <summary>
        /// Keeps _controlKeys and the message's control table in step, so both always receive the
        /// same key for a code.
        /// </summary>
        private void AddControlDefinition(string controlCode, uint key, center.ControlDefinition controlDefinition)
        {
            _controlKeys.Add(controlCode, key);
            _results.eventDefinition.controls.Add(key, controlDefinition);
        }

        /// <summary>
        /// Chains the start, each control and the finish into consecutive sections and returns
        /// their keys in course order. Example, for a fresh run with only numeric controls and
        /// codes ["31", "45"]: Start gets key 1000000; section 1 runs Start to 31 and section 2
        /// runs 31 to 45; Finish gets 1000001; section 3 runs 45 to Finish. The result is [1, 2,
        /// 3]. An empty code list yields a single Start-to-Finish section.
        /// </summary>
        private uint[] AddSectionDefinitionsAndGetKeys(Course.CourseVariant courseVariant, string[] controlCodes)
        {
            var sectionKeys = new List<uint>();

            uint fromControlKey = GetStartControlKey(courseVariant);

            foreach (string controlCode in controlCodes)
            {
                uint toControlKey = AddControlDefinitionAndGetKey(controlCode);

                sectionKeys.Add(AddSectionDefinitionAndGetKey(fromControlKey, toControlKey));

                // Each section starts where the previous one ended, so consecutive sections share
                // a control key.
                fromControlKey = toControlKey;
            }

            uint finishControlKey = GetFinishControlKey(courseVariant);
            sectionKeys.Add(AddSectionDefinitionAndGetKey(fromControlKey, finishControlKey));

            return sectionKeys.ToArray();
        }

        /// <summary>
        /// Uses the variant's named start control only if it was registered. Otherwise it falls
        /// back to a shared "Start" control, created on first use, so all such courses start from
        /// one key.
        /// </summary>
        private uint GetStartControlKey(Course.CourseVariant courseVariant)
        {
            if (courseVariant.StartControl != null
                && _controlKeys.TryGetValue(courseVariant.StartControl, out uint key))
            {
                return key;
            }

            return AddControlDefinitionAndGetKey("Start");
        }

        /// <summary>
        /// Uses the same fallback as the start, with a shared "Finish" control. AddIndividualResult
        /// calls this for every punch it inspects to recognise the last section.
        /// </summary>
        private uint GetFinishControlKey(Course.CourseVariant courseVariant)
        {
            if (courseVariant.FinishControl != null
                && _controlKeys.TryGetValue(courseVariant.FinishControl, out uint key))
            {
                return key;
            }

            return AddControlDefinitionAndGetKey("Finish");
        }

        /// <summary>
        /// Returns the existing key for a known code, so repeated calls for the same code add
        /// nothing. Otherwise it registers the control without coordinates, using the same
        /// numeric-or-special rule as AddControlDefinitions.
        /// </summary>
        private uint AddControlDefinitionAndGetKey(string controlCode)
        {
            if (!_controlKeys.TryGetValue(controlCode, out uint controlKey))
            {
                center.ControlDefinition controlDefinition = new center.ControlDefinition();

                if (uint.TryParse(controlCode, out controlKey))
                {
                    controlDefinition.internalCodeNumbers = new uint[] { controlKey };
                }
                else
                {
                    controlKey = _nextSpecialControlKey++;
                }

                AddControlDefinition(controlCode, controlKey, controlDefinition);
            }

            return controlKey;
        }

        /// <summary>
        /// Every call creates a new section, even for a from/to pair seen before, and every section
        /// is marked mandatory.
        /// </summary>
        private uint AddSectionDefinitionAndGetKey(uint fromControl, uint toControl)
        {
            var sectionDefinition = new center.SectionDefinition
            {
                fromControl = fromControl,
                toControl = toControl,
                evaluationMode = center.SectionDefinition.EvaluationMode.Mandatory
            };

            uint sectionKey = _nextSectionKey++;

            _results.eventDefinition.sections.Add(sectionKey, sectionDefinition);

            return sectionKey;
        }

        /// <summary>
        /// Adds class definition and if the course definition does not yet exist, the related sections and course definitions are added.
        /// </summary>
        /// <param name="cls">Class that may or may not yet have a class definition.</param>
        /// <param name="controlCodes">Control codes of the form shared by the related course variant.</param>
        /// <returns>Keys to the sections.</returns>
        private uint[] AddClassAndCourseDefinition(Class cls, string[] controlCodes)
        {
            // With no course, no class definition is written and no section keys are returned.
            if (!_eventRecord.ClassCourseData.Courses.TryGetValue(cls.CourseId, out var course))
            {
                return Array.Empty<uint>();
            }

            var classDefinition = new center.ClassDefinition()
            {
                name = cls.Name,
                course = (uint)course.CourseIdNumber
            };

            _results.eventDefinition.classes.Add((uint)cls.ClassIdNumber, classDefinition);

            // A course already written for an earlier class reuses its section keys and ignores
            // controlCodes, so only the first class on a course decides its sections.
            if (_results.eventDefinition.courses.ContainsKey((uint)course.CourseIdNumber))
            {
                var courseDef = _results.eventDefinition.courses[(uint)course.CourseIdNumber];
                return courseDef.sections;
            }
            else
            {
                // If AddCourseDefinition writes nothing, the next class on this course fails the
                // check above again and builds a fresh set of sections.
                uint[] sectionKeys = AddSectionDefinitionsAndGetKeys(course.DefaultCourseVariant, controlCodes);

                AddCourseDefinition(course, sectionKeys);

                return sectionKeys;
            }
        }

        private void AddCourseDefinition(Course course, uint[] sectionIds)
        {
            // Distance and climb come from the first section listed by the default variant. With
            // no variant, or no matching entry in CourseSections, the course definition is skipped
            // even though its sections were already written.
            var firstSectionId = course.DefaultCourseVariant?.SectionIds[0];

            if (!firstSectionId.HasValue || !_eventRecord.ClassCourseData.CourseSections.TryGetValue(firstSectionId.Value, out var firstCourseSection))
            {
                return;
            }

            var courseDefinition = new center.CourseDefinition()
            {
                name = course.Name,
                sections = sectionIds,
                distance = (uint)firstCourseSection.LengthMeters,
                climb = (uint)firstCourseSection.ClimbMeters,
                fileName = course.FileName
            };

            if (_results.eventDefinition.maps.Count == 1) // Can only point to a map by default if there is only one map
            {
                courseDefinition.mapId = _results.eventDefinition.maps.Keys.ToList()[0];
            }

            _results.eventDefinition.courses.Add((uint)course.CourseIdNumber, courseDefinition);
        }

        private void AddEntry(EntryRecord entryRecord, Class cls)
        {
            // uint.Parse throws when the card number is null, empty or not numeric, which aborts
            // the whole GetResults run; PersonalData must also be non-null.
            var entry = new center.Entry
            {
                type = center.Entry.Type.Athlete,
                cards = new uint[] { uint.Parse(entryRecord.CardNumber) },
                plate = "",
                firstName = entryRecord.FirstName,
                lastName = entryRecord.FamilyName,
                classes = new uint[] { (uint)cls.ClassIdNumber },
                yearOfBirth = entryRecord.PersonalData.YearOfBirth,
                city = entryRecord.PersonalData.City,
                club = entryRecord.PersonalData.Organisation
            };

            // The member id is exported as an external id only when it is present.
            if (!string.IsNullOrEmpty(entryRecord.PersonalData.MemberId))
            {
                entry.externalIds.Add(new center.Id { value = entryRecord.PersonalData.MemberId });
            }

            // Entries, individual results and result list items all use the entry record number as
            // their key.
            _results.entries.Add((uint)entryRecord.RecordIdNumber, entry);
        }

        /// <summary>
        /// Walks the sections in course order with one cursor over the split times, so punches are
        /// matched in order and each is inspected at most once. A section is considered only if it
        /// starts where the walk currently stands. Once a section finds no usable punch, the walk
        /// stops advancing, and every later section stays Inactive. Example: for sections Start–31,
        /// 31–45 and 45–Finish with punches 31, 45 and the finish, the punches fill the sections in
        /// turn.
        /// </summary>
        private void AddIndividualResult(EntryRecord entryRecord, Course.CourseVariant courseVariant, uint[] sectionIds)
        {
            var individualResult = new center.IndividualResult
            {
                status = GetResultStatus(entryRecord.ResultStatus)
            };

            // With no split times, or a did-not-start status, every section is marked Inactive,
            // but the status is still carried over.
            if (entryRecord.ResultData.SplitTimes == null || entryRecord.ResultStatus == ResultStatus.DidNotStart)
            {
                AddEmptyIndividualResult(entryRecord, sectionIds);
                return;
            }

            int splitTimesIndex = 0;
            // The walk begins at the same start key used when the sections were built, so the
            // first section's fromControl matches.
            uint fromControl = GetStartControlKey(courseVariant);

            foreach (uint sectionId in sectionIds)
            {
                var sectionDefinition = _results.eventDefinition.sections[sectionId];

                if (sectionDefinition.fromControl == fromControl)
                {
                    // splitTimesIndex moves past every punch inspected, skipped ones included, so
                    // the next section resumes after the last punch looked at.
                    for (var splitTimeIndex = splitTimesIndex; splitTimeIndex < entryRecord.ResultData.SplitTimes.Length; splitTimeIndex++)
                    {
                        splitTimesIndex = splitTimeIndex + 1;
                        var splitTime = entryRecord.ResultData.SplitTimes[splitTimeIndex];

                        // Additional, clear, check and start punches never complete a section.
                        if (splitTime.Status != SplitTime.SplitTimeStatus.Additional && !splitTime.IsClearPunch && !splitTime.IsCheckPunch && !splitTime.IsStartPunch)
                        {
                            // For the last section only the finish punch counts, and control
                            // punches before it are passed over.
                            if (sectionDefinition.toControl == GetFinishControlKey(courseVariant))
                            {
                                if (!splitTime.IsFinishPunch)
                                {
                                    continue;
                                }

                                AddIndividualSectionResult(individualResult, sectionId, splitTime);
                            }
                            else if (splitTime.ControlCode != string.Empty)
                            {
                                // Numeric codes are their own keys, so the parsed code is compared
                                // with toControl directly, and uint.Parse throws on a non-numeric
                                // code. A punch that does not match still moves the walk on: this
                                // section gets no time and is marked Inactive below, and the next
                                // section is tried from the following punch.
                                if (uint.Parse(splitTime.ControlCode) == sectionDefinition.toControl)
                                {
                                    AddIndividualSectionResult(individualResult, sectionId, splitTime);
                                }
                            }
                            else
                            {
                                // Punches with an empty code are skipped, and the scan goes on to
                                // the next punch.
                                continue;
                            }

                            fromControl = sectionDefinition.toControl;
                            break;
                        }
                    }
                }

                // Any section not filled above is recorded as Inactive, so each section key
                // appears exactly once in the result.
                if (!individualResult.sectionResults.ContainsKey(sectionId))
                {
                    individualResult.sectionResults.Add(sectionId, new center.SectionResult
                    {
                        status = center.IndividualStatus.Inactive
                    });
                }
            }

            _results.individualResults.Add((uint)entryRecord.RecordIdNumber, individualResult);
        }

        private void AddEmptyIndividualResult(EntryRecord entryRecord, uint[] sectionIds)
        {
            var individualResult = new center.IndividualResult();

            foreach (uint sectionId in sectionIds)
            {
                individualResult.sectionResults.Add(sectionId, new center.SectionResult()
                {
                    status = center.IndividualStatus.Inactive
                });
            }

            individualResult.status = GetResultStatus(entryRecord.ResultStatus);

            _results.individualResults.Add((uint)entryRecord.RecordIdNumber, individualResult);
        }

        /// <summary>
        /// This is a plain numeric cast, so each ResultStatus value must share its number with the
        /// matching center.IndividualStatus value.
        /// </summary>
        private static center.IndividualStatus GetResultStatus(ResultStatus resultStatus)
        {
            return (center.IndividualStatus)resultStatus;
        }

        /// <summary>
        /// Only OK splits get times, and any other status marks the section missingPunch with no
        /// times. Zero or negative differences are written as 0; for example, a DiffToPrevious of
        /// 1:30 gives a time of 90000 and a DiffToStart of 12:00 gives 720000.
        /// </summary>
        private void AddIndividualSectionResult(center.IndividualResult individualResult, uint sectionId, SplitTime splitTime)
        {
            var sectionResult = new center.SectionResult();

            if (splitTime.Status == SplitTime.SplitTimeStatus.OK)
            {
                if (splitTime.DiffToPrevious > TimeSpan.Zero)
                {
                    sectionResult.time = (uint)splitTime.DiffToPrevious.TotalMilliseconds;
                }
                else
                {
                    sectionResult.time = 0;
                }

                if (splitTime.DiffToStart > TimeSpan.Zero)
                {
                    sectionResult.cumulativeTime = (uint)splitTime.DiffToStart.TotalMilliseconds;
                }
                else
                {
                    sectionResult.cumulativeTime = 0;
                }

                sectionResult.status = center.IndividualStatus.Ok;

                // Actual times are set only when a clock time exists, and the section's start is
                // the clock time minus the leg time. If that subtraction leaves the DateTime
                // range, it throws; the error is logged and the section keeps only its relative
                // times.
                if (splitTime.ClockTime != DateTime.MinValue)
                {
                    try
                    {
                        if (splitTime.DiffToPrevious != TimeSpan.MinValue)
                        {
                            sectionResult.actualStartTime = GetMillisecondsSinceZeroTime(splitTime.ClockTime - splitTime.DiffToPrevious);
                        }

                        sectionResult.actualFinishTime = GetMillisecondsSinceZeroTime(splitTime.ClockTime);
                    }
                    catch (Exception exception)
                    {
                        Application.Logger.Error(TAG, nameof(AddIndividualSectionResult), exception, "Failed to calculate actualStartTime",
                            new Dictionary<string, string>()
                            {
                                { nameof(splitTime.ClockTime), splitTime.ClockTime.ToString() },
                                { nameof(splitTime.DiffToPrevious), splitTime.DiffToPrevious.ToString() }
                            });
                    }
                }
            }
            else
            {
                sectionResult.status = center.IndividualStatus.missingPunch;
            }

            individualResult.sectionResults.Add(sectionId, sectionResult);
        }

        /// <summary>
        /// Returns 0 when either time is unset or the clock time falls before zero time. For
        /// example, with zero time 10:00:00 and clock time 10:05:30, it returns 330000.
        /// </summary>
        private uint GetMillisecondsSinceZeroTime(DateTime clockTime)
        {
            if (clockTime == DateTime.MinValue
                || _eventRecord.RaceData.ZeroTime == DateTime.MinValue
                || clockTime < _eventRecord.RaceData.ZeroTime)
            {
                return 0;
            }

            return (uint)(clockTime - _eventRecord.RaceData.ZeroTime).TotalMilliseconds;
        }

        /// <summary>
        /// Writes a class result list definition and a linked list of items. head is the first
        /// entry, each item points to the next entry, and nextPosDiff is the position step to that
        /// entry, with 0 for a tie. For positions 1, 2, 2, 4 the diffs are 1, 0 and 2, and the last
        /// item has none. An empty list leaves head unset.
        /// </summary>
        private void AddResultList(ResultList resultList)
        {
            _results.eventDefinition.resultLists.Add((uint)resultList.ClassIdNumber, new center.ResultListDefinition
            {
                type = center.ResultListDefinition.Type.classResult,
                showInOverview = true,
                classId = (uint)resultList.ClassIdNumber
            });

            var resultListRaw = new center.ResultList()
            {
                status = center.ResultList.ResultListStatus.Undefined
            };

            // Counts the ties seen so far in the current group, so the step after a tie group
            // equals the group's size, such as 2 from the tied pair at 2 to position 4.
            uint equalResults = 0;

            for (var position = 0; position < resultList.ResultListItems.Length; position++)
            {
                var resultListItem = resultList.ResultListItems[position];
                uint entryId = (uint)resultListItem.EntryRecord.RecordIdNumber;

                if (position == 0)
                {
                    resultListRaw.head = entryId;
                }

                var resultItem = new center.ResultItem();

                if (position < resultList.ResultListItems.Length - 1)
                {
                    var nextResultListItem = resultList.ResultListItems[position + 1];

                    resultItem.next = (uint)nextResultListItem.EntryRecord.RecordIdNumber;

                    if (nextResultListItem.Position == resultListItem.Position)
                    {
                        resultItem.nextPosDiff = 0;
                        equalResults++;
                    }
                    else
                    {
                        resultItem.nextPosDiff = equalResults + 1;
                        equalResults = 0;
                    }
                }

                resultListRaw.resultItems.Add(entryId, resultItem);
            }

            _results.resultLists.Add((uint)resultList.ClassIdNumber, resultListRaw);
        }

        private class Section
        {
            public string key { get; set; }
            public string fromControl { get; set; }
            public string toControl { get; set; }
        }
    }
}
