/*
 * Tests the configuration lookup and the MySQLSelection result table. GetParam is read after
 * LoadParams and keyed by group and name together. MySQLSelection is built in memory from row
 * lists and column names, then read by index, by column name and through typed getters, and merged
 * with another selection.
 */
using CaldaTix.DBConnect;
using DORRELIX.ConfigtMe;
using System;
using System.Collections.Generic;
using Xunit;

namespace Google_Maps_Scraper_PRO.Tests
{
    public class ConfigAndSelectionTests
    {
        [Fact]
        public void GetParamNeedsBothGroupAndName()
        {
            ConfigtMe.LoadParams();
            Assert.Equal("data-review-id", ConfigtMe.GetParam("ATTR_CONFIG", "organization_card_page_review_id_attribute"));
            // The same name under another group gives an empty string rather than an exception, so
            // a lookup needs both keys.
            Assert.Equal("", ConfigtMe.GetParam("CSS_SELECTORS", "organization_card_page_review_id_attribute"));
            // The URL template takes the keyword, the coordinates and the language as placeholders
            // 0, 1 and 2.
            Assert.Equal("https://www.google.com/maps/search/pizza/@1,2,3z?hl=en",
                string.Format(ConfigtMe.GetParam("URL_CONFIG", "organizations_page_lookup_url_with_initial_coordinates"), "pizza", "@1,2,3z", "en"));
        }

        /// <summary>
        /// Each id gives one row of the id and "name " plus the id, so 7L gives the row 7, "name
        /// 7".
        /// </summary>
        private static MySQLSelection Selection(string IdColumn, params object[] Ids)
        {
            List<List<object>> Rows = new List<List<object>>();
            foreach (object Id in Ids) { Rows.Add(new List<object>() { Id, "name " + Id }); }
            return new MySQLSelection(Rows, new List<string>() { IdColumn, "Name" });
        }

        [Fact]
        public void SelectionReadsByIndexAndByName()
        {
            MySQLSelection Rows = Selection("Id", 7L, null);
            Assert.Equal(2, Rows.RowsCount);
            Assert.Equal(2, Rows.ColumnsCount);
            Assert.Equal("name 7", Rows[0, 1]);
            Assert.Equal("name 7", Rows[0, "Name"]);
            Assert.Equal("name 7", Rows[0]["Name"]);
            // The ids are stored as long, so GetValue<int> has to convert 7L to the int 7; row 1
            // holds a null id, which GetNullableValue reads back as null.
            Assert.Equal(7, Rows.GetValue<int>(0, "Id"));
            Assert.Equal(7, Rows[0].GetValue<int>("Id"));
            Assert.Equal((int?)7, Rows.GetNullableValue<int?>(0, "Id"));
            Assert.Null(Rows.GetNullableValue<int?>(1, "Id"));
            Assert.Throws<ArgumentOutOfRangeException>(() => Rows[0, "Missing"]);
        }

        [Fact]
        public void MergeAppendsRowsAndNewColumns()
        {
            MySQLSelection Rows = Selection("Id", 1L);
            // The merged selection brings the column Other, which is appended after Id and Name,
            // and its row is still readable by Name.
            Rows.Merge(Selection("Other", 2L));
            Assert.Equal(2, Rows.RowsCount);
            Assert.Equal(new[] { "Id", "Name", "Other" }, Rows.GetColumns());
            Assert.Equal("name 2", Rows[1, "Name"]);
        }
    }
}
