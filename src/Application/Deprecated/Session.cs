/*
 * Turns one read card record into a list row with expandable child rows for display. A record with
 * no card becomes a row for a single punch. Otherwise the clear, start, control and finish punches
 * are walked in that order, and each punch that is present adds one child row. Local variables
 * track the previous, first and last punch times so that each row gets a split and the header gets
 * a total. In autosend mode the splits are blanked and the header shows the last punch time read
 * instead of a total.
 */
using MiniReader.Entities.Event;
using MiniReader.Helpers;
using SPORTident;
using System;
using System.Collections.Generic;
using System.Text;

namespace MiniReader.Application.Deprecated
{
    public static class Session
    {
        public static CardListNormalItem GenerateNormalItemFromCard(CardDataRecord record, bool addPrintButton)
        {
            var printToast = new List<string[]>();
            var children = new List<CardListNormalItemExpand>();
            // The autosend flag changes two things: every split is blanked, and the header time
            // becomes the last punch time instead of a total.
            var isAutosendData = record.RawCardData.IsAutosendData;

            var card = record.RawCardData.SportidentCard;
            // No card means the record holds at most one standalone punch. If SinglePunch is also
            // null, the row has empty title, subtitle and time and no children.
            if (card == null)
            {
                // single punch
                string title = "";
                string subtitle = "";
                string time = "";
                var punch = record.RawCardData.SinglePunch;
                if (punch != null)
                {
                    // The label defaults to control and is replaced by the first test that
                    // matches, checked in the order clear, check, start, finish.
                    string type = AppManager.BaseContext.GetString(Resource.String.PunchTypeControl);
                    if (SportidentHelper.IsClearPunch(punch))
                        type = AppManager.BaseContext.GetString(Resource.String.PunchTypeClear);
                    else if (SportidentHelper.IsCheckPunch(punch))
                        type = AppManager.BaseContext.GetString(Resource.String.PunchTypeCheck);
                    else if (SportidentHelper.IsStartPunch(punch))
                        type = AppManager.BaseContext.GetString(Resource.String.PunchTypeStart);
                    else if (SportidentHelper.IsFinishPunch(punch))
                        type = AppManager.BaseContext.GetString(Resource.String.PunchTypeFinish);

                    string value = punch.CodeNumber.ToString();
                    DateTime dt = TimeHelper.GetDateTimeFromPunch(punch);
                    string dtStr = TimeHelper.GetTimeString(dt, AppManager.UseDeciseconds);

                    children.Add(new CardListNormalItemExpand(type, value, dtStr, ""));
                    // The single punch row shows the punch's Siid as both title and subtitle.
                    title = punch.Siid;
                    subtitle = punch.Siid;
                    time = dtStr;
                }
                return new CardListNormalItem(title, subtitle, time, record.Id, children, isAutosendData);
            }

            // DateTime.MaxValue marks "not set yet"; previousPunchTime is the time each split is
            // taken from.
            DateTime previousPunchTime = DateTime.MaxValue;
            // firstControlDt comes from the start punch, or from the first control if there is no
            // start. lastPunchDt moves forward with every start, control or finish punch. The
            // header total is measured between these two.
            DateTime firstControlDt = DateTime.MaxValue;
            DateTime lastPunchDt = DateTime.MaxValue;

            int nopunches = 0;
            // After all sections run, this holds the time text of the last present punch in the
            // order clear, start, controls, finish. It stays empty if no punch is present.
            string autoSendReadTime = "";

            // clear
            if (!card.ClearPunch.IsMissingOrEmpty)
            {
                // The clear punch gets no split and does not change any of the three tracked
                // times, so it never affects splits or the total.
                nopunches++;
                DateTime dt = TimeHelper.GetDateTimeFromPunch(card.ClearPunch);
                string type = "CLR";
                string value = "";
                string dtStr = TimeHelper.GetTimeString(dt, AppManager.UseDeciseconds);
                string diffStr = "";

                if (isAutosendData)
                    autoSendReadTime = dtStr;

                CardListNormalItemExpand expItem = new CardListNormalItemExpand(type, value, dtStr, diffStr);
                children.Add(expItem);
            }

            // start
            if (!card.StartPunch.IsMissingOrEmpty)
            {
                nopunches++;
                DateTime dt = TimeHelper.GetDateTimeFromPunch(card.StartPunch);
                string type = "STA";
                string value = "";
                string dtStr = TimeHelper.GetTimeString(dt, AppManager.UseDeciseconds);
                // Start is the first timed punch, so previousPunchTime is still MaxValue here; this
                // split is never shown because the start row passes an empty fourth text.
                string diffStr = TimeHelper.GetTimeSpanString(previousPunchTime, dt, AppManager.UseDeciseconds);
                if (isAutosendData)
                {
                    autoSendReadTime = dtStr;
                    diffStr = "";
                }
                printToast.Add(new string[] { type, value, "", dtStr });
                CardListNormalItemExpand expItem = new CardListNormalItemExpand(type, value, dtStr, "");
                children.Add(expItem);
                // The start becomes the reference point for the first control's split and the
                // beginning of the total.
                previousPunchTime = dt;
                firstControlDt = dt;
                lastPunchDt = dt;
            }

            // controls
            int numberOfControlPunches = 0;
            foreach (var o in card.ControlPunchList)
            {
                if (!o.IsMissingOrEmpty)
                {
                    nopunches++;
                    numberOfControlPunches++;
                    DateTime dt = TimeHelper.GetDateTimeFromPunch(o);
                    // Only non-empty punches are counted. If the list holds present, missing,
                    // present, the rows are numbered 1 and 2.
                    string type = "" + (numberOfControlPunches);
                    string value = "CN " + o.CodeNumber;
                    string dtStr = TimeHelper.GetTimeString(dt, AppManager.UseDeciseconds);
                    // The split is measured from the previous timed punch. With a start at
                    // 10:00:00 and a first control at 10:03:20, the span is 3 min 20 s.
                    string diffStr = TimeHelper.GetTimeSpanString(previousPunchTime, dt, AppManager.UseDeciseconds);
                    if (isAutosendData)
                    {
                        autoSendReadTime = dtStr;
                        diffStr = "";
                    }
                    printToast.Add(new string[] { type, value, diffStr, "?" });
                    CardListNormalItemExpand expItem = new CardListNormalItemExpand(type, value, dtStr, diffStr);
                    children.Add(expItem);
                    // Only the first control is caught here, and only when no start punch set the
                    // value earlier.
                    if (firstControlDt == DateTime.MaxValue)
                        firstControlDt = dt;
                    previousPunchTime = dt;
                    lastPunchDt = dt;
                }
            }

            // finish
            if (!card.FinishPunch.IsMissingOrEmpty)
            {
                nopunches++;
                DateTime dt = TimeHelper.GetDateTimeFromPunch(card.FinishPunch);
                string type = "FIN";
                string value = "";
                string dtStr = TimeHelper.GetTimeString(dt, AppManager.UseDeciseconds);
                // With no start or controls previousPunchTime is still MaxValue, so this split is
                // taken from MaxValue to the finish time.
                string diffStr = TimeHelper.GetTimeSpanString(previousPunchTime, dt, AppManager.UseDeciseconds);
                if (isAutosendData)
                {
                    autoSendReadTime = dtStr;
                    diffStr = "";
                }
                CardListNormalItemExpand expItem = new CardListNormalItemExpand(type, value, dtStr, diffStr);
                children.Add(expItem);
                // previousPunchTime is not updated because no punch follows the finish.
                lastPunchDt = dt;

                string timespanstr = TimeHelper.GetTimeSpanString(firstControlDt, lastPunchDt, AppManager.UseDeciseconds);
                printToast.Add(new string[] { type, value, diffStr, timespanstr });
            }

            if (addPrintButton)
            {
                // A row made with the parameterless constructor carries only the print button and
                // no punch data.
                children.Add(new CardListNormalItemExpand());
            }

            string name = GetDisplayTitle(card);
            string extra = GetDisplaySubtitle(card, isAutosendData, numberOfControlPunches);
            // With a start at 10:00:00 and a finish at 10:45:00, the total spans 45 min. With no
            // finish, it ends at the last control. With no start, control or finish, both ends are
            // still MaxValue.
            string totalTimeStr = TimeHelper.GetTimeSpanString(firstControlDt, lastPunchDt, AppManager.UseDeciseconds);
            if (isAutosendData)
            {
                // In autosend mode the total is replaced by the last punch time, or by an empty
                // string if no punch was present.
                totalTimeStr = autoSendReadTime;
            }
            

            return new CardListNormalItem(name, extra, totalTimeStr, record.Id, children, isAutosendData);
        }

        /// <summary>
        /// Builds the title as the first name, a space, then the last name. The space is added only
        /// after a non-empty first name, so a first name alone keeps a trailing space. If both
        /// names are null or empty, the card's Siid is used.
        /// </summary>
        private static string GetDisplayTitle(SportidentCard card)
        {
            string nameStr = "";
            if (card.PersonalData.FirstName != null)
                nameStr += card.PersonalData.FirstName;
            if (nameStr.Length > 0)
                nameStr += " ";
            if (card.PersonalData.LastName != null)
                nameStr += card.PersonalData.LastName;
            if (nameStr.Length == 0)
                nameStr += card.Siid;
            return nameStr;
        }

        /// <summary>
        /// The subtitle always starts with the Siid. For autosend data it adds the code of the
        /// first present punch in the order clear, start, finish. If none of those is present, it
        /// adds the code of the first control list entry, even when that entry is missing or empty.
        /// For a normal read it adds a plural count of controls instead.
        /// </summary>
        private static string GetDisplaySubtitle(SportidentCard card, bool isSrrPunch, int numberOfControlPunches)
        {
            string extraStr = card.Siid.ToString();
            if (isSrrPunch)
            {
                if (!card.ClearPunch.IsMissingOrEmpty)
                {
                    extraStr += string.Format(", CLR {0}", card.ClearPunch.CodeNumber);
                }
                else if (!card.StartPunch.IsMissingOrEmpty)
                {
                    extraStr += string.Format(", STA {0}", card.StartPunch.CodeNumber);
                }
                else if (!card.FinishPunch.IsMissingOrEmpty)
                {
                    extraStr += string.Format(", FIN {0}", card.FinishPunch.CodeNumber);
                }
                else if (card.ControlPunchList.Count > 0)
                {
                    extraStr += string.Format(", CN {0}", card.ControlPunchList[0].CodeNumber);
                }
            }
            else
            {
                // GetQuantityString picks the plural form for the count, and the same count is
                // passed again to fill the format text.
                extraStr += ", " + AppManager.BaseContext.Resources.GetQuantityString(Resource.Plurals.ControlsReadCount, numberOfControlPunches, numberOfControlPunches);
            }
            return extraStr;
        }
    }

    /// <summary>
    /// A header row that holds the values given to its constructor. Children refers to the same
    /// list the caller passed in, so later changes to that list show up here.
    /// </summary>
    public class CardListNormalItem
    {
        public string Name { get; private set; }
        public string Subtitle { get; private set; }
        public string Time { get; private set; }
        public Guid Id { get; private set; }
        public List<CardListNormalItemExpand> Children { get; private set; }
        public bool IsAutosendData { get; private set; }

        public CardListNormalItem(string name, string subtitle, string time, Guid id, List<CardListNormalItemExpand> children, bool isAutosendData)
        {
            Id = id;
            Name = name;
            Subtitle = subtitle;
            Time = time;
            Children = children;
            IsAutosendData = isAutosendData;
        }
    }

    /// <summary>
    /// One expandable child row. For punch rows the four texts are, in order, the label, the value,
    /// the time and the split.
    /// </summary>
    public class CardListNormalItemExpand
    {
        public string Text1 { get; private set; }
        public string Text2 { get; private set; }
        public string Text3 { get; private set; }
        public string Text4 { get; private set; }
        /// <summary>
        /// The print button has a public setter and is never set in this code, so it stays null
        /// until something outside assigns it.
        /// </summary>
        public Android.Widget.Button PrintButton { get; set; }
        public bool ShowButtonOnly { get; private set; }

        public CardListNormalItemExpand(string tv1, string tv2, string tv3, string tv4)
        {
            Text1 = tv1;
            Text2 = tv2;
            Text3 = tv3;
            Text4 = tv4;
            // Rows built with texts are never button-only.
            ShowButtonOnly = false;
        }

        public CardListNormalItemExpand()
        {
            Text1 = "";
            Text2 = "";
            Text3 = "";
            Text4 = "";
            // Only the parameterless constructor marks a row as button-only. Its four texts are
            // empty, so it shows no punch data.
            ShowButtonOnly = true;
        }
    }
}
