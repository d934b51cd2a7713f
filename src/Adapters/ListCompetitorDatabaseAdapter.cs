/*
 * Shows person records in a list that can be narrowed by a text search and reports a tapped row's
 * record Id. DataList keeps the full set and SearchList the rows on show; both start as the same
 * list. The nested SearchFilter matches the search text against the full set and then swaps in the
 * match list and refreshes, while ResetSearch puts the full set back. Count, GetView and the click
 * handler all index SearchList, so a position always means a row in the current search result.
 */
using Android.Runtime;
using Android.Views;
using Android.Widget;
using MiniReader.Application;
using MiniReader.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MiniReader.Adapters
{
    public class ListCompetitorDatabaseAdapter : BaseAdapter, IFilterable
    {
        private readonly LayoutInflater _inflater;

        public ListCompetitorDatabaseAdapter(LayoutInflater inflater, List<IPersonalRecord> dataList)
        {
            _inflater = inflater;

            DataList = dataList;
            SearchList = dataList;

            Filter = new SearchFilter(this);
        }

        public Filter Filter { get; private set; }

        protected List<IPersonalRecord> DataList { get; set; }
        protected List<IPersonalRecord> SearchList { get; set; }

        public override View GetView(int groupPosition, View convertView, ViewGroup parent)
        {
            var view = convertView;
            if (view == null)
            {
                view = _inflater.Inflate(Resource.Layout.list_item_competitor, null);
            }
            try
            {
                // Rows are read from SearchList, not DataList, so that the view follows the last
                // search.
                var record = SearchList[groupPosition];

                var name = record.FullName;
                // A year of birth is added in brackets, for example "Ann Lee" with "1990" gives
                // "Ann Lee (1990)".
                if (!string.IsNullOrEmpty(record.PersonalData.YearOfBirth))
                    name += " (" + record.PersonalData.YearOfBirth + ")";

                var organisation = (record.PersonalData.Organisation ?? string.Empty).Trim();
                // A card number of "0" counts as no card; otherwise "SI-Card" and the number are
                // added, after a comma only if an organisation is present, so "Club" and "12345"
                // give "Club, SI-Card 12345" while no organisation gives "SI-Card 12345".
                if (!string.IsNullOrEmpty(record.CardNumber) && record.CardNumber != "0")
                {
                    organisation += organisation == string.Empty ? "" : ", ";
                    organisation += "SI-Card " + record.CardNumber;
                }

                view.FindViewById<TextView>(Resource.Id.textViewName).Text = name;
                view.FindViewById<TextView>(Resource.Id.textViewOrganisation).Text = organisation;

                // The whole row is the click target, and its Tag carries the position for
                // Competitor_Click.
                view.Tag = groupPosition;
                view.Click -= Competitor_Click;
                view.Click += Competitor_Click;
            }
            catch { }
            return view;
        }

        private void Competitor_Click(object sender, EventArgs e)
        {
            View rowCompt = (View)sender;
            int position = (int)rowCompt.Tag;
            // The Id comes from SearchList, so a tap on a filtered row gives the Id of that row's
            // record and not the one at the same index in the full list.
            CompetitorClick?.Invoke(this, SearchList[position].Id);
        }

        public override int Count
        {
            get { return SearchList.Count; }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Restores the full list without running the filter.
        /// </summary>
        public void ResetSearch()
        {
            SearchList = DataList;
            NotifyDataSetChanged();
        }

        public event System.EventHandler<System.Guid> CompetitorClick;

        private class SearchFilter : Filter
        {
            private readonly ListCompetitorDatabaseAdapter _adapter;

            public SearchFilter(ListCompetitorDatabaseAdapter adapter)
            {
                _adapter = adapter;
            }

            /// <summary>
            /// Matches are records whose FullName, or whose CardNumber other than "0", holds the
            /// search text as a substring, compared case-insensitively under the current culture;
            /// an empty search text matches each record with a non-empty name or card.
            /// </summary>
            protected override FilterResults PerformFiltering(Java.Lang.ICharSequence constraint)
            {
                FilterResults results = new FilterResults();

                string searchFor = constraint.ToString();

                // Where is lazy, so the match test runs only when the loop below walks it.
                var searchResult = _adapter.DataList.Where(i =>
                ((!string.IsNullOrEmpty(i.FullName) && CultureInfo.CurrentCulture.CompareInfo.IndexOf(i.FullName, searchFor, CompareOptions.IgnoreCase) >= 0)) ||
                (!string.IsNullOrEmpty(i.CardNumber) && i.CardNumber != "0" && CultureInfo.CurrentCulture.CompareInfo.IndexOf(i.CardNumber, searchFor, CompareOptions.IgnoreCase) >= 0));

                List<IPersonalRecord> searchList;
                try
                {
                    searchList = new List<IPersonalRecord>();
                    foreach (var rec in searchResult)
                    {
                        searchList.Add(rec);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(nameof(ListCompetitorDatabaseAdapter), "PerformFiltering", ex);
                    searchList = new List<IPersonalRecord>();
                    foreach (var rec in searchResult.ToList<IPersonalRecord>())
                    {
                        searchList.Add(rec);
                    }
                }

                // The list is wrapped in JavaObject because FilterResults carries Java objects;
                // PublishResults unwraps the same type.
                results.Values = new JavaObject<List<IPersonalRecord>>(searchList);
                results.Count = searchList.Count;

                return results;
            }

            protected override void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results)
            {
                // Android calls this after PerformFiltering with its results, so Values holds the
                // wrapped match list built there.
                var result = results.Values as JavaObject<List<IPersonalRecord>>;
                _adapter.SearchList = result.Value;
                _adapter.NotifyDataSetChanged();
            }
        }
    }
}
