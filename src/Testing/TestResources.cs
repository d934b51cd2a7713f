/*
 * Supplies random test values from fixed lists and ranges: names, clubs, card numbers, birth
 * years, run times and control codes. Every method draws from one shared Random, and because
 * Random.Next excludes its upper bound, each range below ends one below its second argument.
 */
using System;

namespace MiniReader.Testing
{
    internal static class TestResources
    {
        /// <summary>
        /// Separate from the generator in TestDataGenerator and created once when the class is
        /// first used.
        /// </summary>
        private static Random _random = new Random();
        private const string TAG = "TestResources";

        /// <summary>
        /// Drawn by GetRandomFamilyName; some entries contain spaces or apostrophes, so a family
        /// name is not always a single word.
        /// </summary>
        private static readonly string[] FAMILY_NAMES = new string[]{
            "Abbott", "Abernathy", "Abraham", "Adams", "Addison", "Ahlberg", "Albrecht", "Albright",
            "Alvarez", "Amstutz", "Anderson", "Andrews", "Appenzeller", "Armstrong", "Ashford", "Ashmore",
            "Atkinson", "Aubrey", "Baader", "Bachmann", "Badelt", "Baenziger", "Baker", "Baldwin", "Bales",
            "Ballard", "Balser", "Bambach", "Bannister", "Barclay", "Barnwell", "Barrington", "Barrows",
            "Bauer", "Baumann", "Baxter", "Beaulieu", "Bechtel", "Beckett", "Beckham", "Bedlington", "Bergmann",
            "Bernstein", "Bingham", "Blackwell", "Blanchard", "Blumenfeld", "Bodford", "Bodin", "Bolton",
            "Bowler", "Bradbury", "Brennen", "Briggs", "Browning", "Bryant", "Calder", "Caldwell", "Canavan",
            "Canfield", "Carlson", "Carmichael", "Carson", "Carver", "Cavanagh", "Cheng", "Christiansen",
            "Clarke", "Clinton", "Cobb", "Collier", "Connors", "Darby", "Darnell", "Davidson", "Dawson",
            "De Marco", "Drummond", "Dumont", "Eckhart", "Eisenhart", "Emerson", "Epstein", "Farnsworth",
            "Farrow", "Fernandez", "Finley", "Fisher", "Fletcher", "Frischknecht", "Gallagher", "Garcia",
            "Gehring", "Geiger", "Gibson", "Godwin", "Goodman", "Gordon", "Greenberg", "Grimes", "Haas",
            "Hamilton", "Harris", "Hoffman", "Holbrooks", "Imhof", "Ingram", "Isaacs", "Jackson", "Jefferson",
            "Johannsen", "Johnson", "Kaufmann", "Kendrick", "Kramer", "Krause", "Kuehn", "Kunz", "Lanz",
            "Levin", "Lindholm", "Lockwood", "Lorenzo", "MacAdams", "Marcus", "McCullen", "Merrick", "Meyer",
            "Milford", "Morgan", "Morrison", "Mueller", "Murdock", "Murton", "Neil", "Neubauer", "Newport",
            "Norris", "O'Neil", "Oliveira", "Olsen", "Palmer", "Paris", "Patterson", "Pauley", "Penn",
            "Phillips", "Purnell", "Quigley", "Ramsden", "Randall", "Redding", "Reese", "Renwick",
            "Ridgewell", "Robins", "Rodenfels", "Rourke", "Sandler", "Santi", "Saunders", "Schmidt",
            "Schneider", "Simms", "Smith", "Snyder", "Spencer", "Spicer", "Spindler", "Sprunger", "Stanton",
            "Steinbacher", "Stennett", "Stevens", "Stewart", "Strube", "Summers", "Sutherland", "Tanaka",
            "Tassi", "Thorne", "Thurman", "Tilson", "Timtschenko", "Townsel", "Trachsel", "Tyndall",
            "Tyson", "Uhl", "Underwood", "Unger", "Valdez", "Van Eyk", "Van Orden", "Verhoeven", "Vickers",
            "Voss", "Wacker", "Walker", "Walkins", "Wallace", "Walters", "Watson", "Webb", "Wheaton",
            "Wheeler", "Whiteford", "Whiteman", "Whitmore", "Wickham", "Wilcox", "Willard", "Williams",
            "Wolff", "Xavier", "Xu", "Yamamoto", "Zanet", "Zeidler", "Zeng", "Zimmermann"
        };

        /// <summary>
        /// Also supplies the second given name and the source of the initial.
        /// </summary>
        private static readonly string[] MALE_FIRST_NAMES = new string[] {
            "Adam", "Adrian", "Alain", "Alan", "Albert", "Alec", "Alex", "Alexander",
            "Alfonso", "Alister", "Andreas", "Anton", "Ari", "Aron", "Baxter", "Ben", "Benjamin",
            "Bernard", "Bill", "Bob", "Bradley", "Brett", "Bronson", "Bruno", "Carl", "Carlos",
            "Carter", "Charlie", "Chester", "Chris", "Clark", "Clifford", "Clyde", "Colin", "Connor",
            "Corwin", "Craig", "Cristopher", "Cyril", "Dalton", "Damian", "Damon", "Dana", "Daniel",
            "Dario", "Daryl", "David", "Davon", "Dennis", "Derek", "Dieter", "Dimitri", "Dirk", "Donald",
            "Dorian", "Doug", "Duncan", "Dustin", "Eddie", "Edmund", "Edwin", "Elias", "Eliot", "Emerson",
            "Emery", "Eric", "Ethan", "Fabian", "Fabio", "Felix", "Finn", "Francesco", "Frank", "Fred",
            "Fredrick", "Gabriel", "Garret", "George", "Glenn", "Grant", "Greg", "Gregor", "Hamilton",
            "Hans", "Harold", "Harry", "Hector", "Hendrik", "Henry", "Howard", "Hubert", "Hugh", "Ingmar",
            "Irvin", "Ivan", "Jack", "Jacob", "James", "Jamie", "Jan", "Jason", "Jefferson", "Jeremiah",
            "Jimmy", "Joe", "Joel", "Johannes", "Johnny", "Jonathan", "Karl", "Laurent", "Luke", "Manuel",
            "Marc", "Marcel", "Marcus", "Mario", "Matthias", "Morton", "Nate", "Nathan", "Ned", "Nick",
            "Nolan", "Oliver", "Oscar", "Pascal", "Patrick", "Perry", "Pete", "Peter", "Phillip",
            "Quentin", "Ralph", "Randolph", "Raymond", "Reinhard", "Ruben", "Russel",
            "Sam", "Samuel", "Scott", "Sean", "Sebastian", "Sheldon", "Spencer", "Stan", "Steve", "Stuart",
            "Sven", "Terrence", "Thorsten", "Tim", "Tobias", "Tom", "Trevor", "Umberto",
            "Valentin", "Vasily", "Victor", "Walther", "Warren", "Wyatt", "Xavier", "Yuri",
            "Zack"
        };

        /// <summary>
        /// Drawn uniformly by GetRandomClub.
        /// </summary>
        private static readonly string[] CLUB_NAMES = new string[]{
            "Rapid Runners", "Speedy Sprinters", "Amazing Athletes", "Other Orienteers",
            "Fabulous Finishers", "Cool Contestants", "Swift Starters"
        };

        /// <summary>
        /// One draw in 20 gives two given names. Otherwise one in 20 of the remaining draws gives a
        /// given name plus an initial and a period, about 19 in 400 overall, and the rest get a
        /// single name. The two names drawn can be the same.
        /// </summary>
        public static string GetRandomFirstName()
        {
            if (_random.Next(0, 20) == 1)
                return GetRandomElement(MALE_FIRST_NAMES) + " " + GetRandomElement(MALE_FIRST_NAMES);
            if (_random.Next(0, 20) == 1)
                return GetRandomElement(MALE_FIRST_NAMES) + " " + GetRandomElement(MALE_FIRST_NAMES).Substring(0, 1) + ".";
            return GetRandomElement(MALE_FIRST_NAMES);
        }

        public static string GetRandomFamilyName()
        {
            // One draw in 20 joins two family names with a hyphen, and both can be the same name.
            if (_random.Next(0, 20) == 1)
                return GetRandomElement(FAMILY_NAMES) + "-" + GetRandomElement(FAMILY_NAMES);
            return GetRandomElement(FAMILY_NAMES);
        }

        public static string GetRandomClub()
        {
            return GetRandomElement(CLUB_NAMES);
        }

        public static string GetRandomCardNumber()
        {
            // Card numbers run from 1000 to 9999999 and are returned as text; repeats are
            // possible.
            return _random.Next(1000, 10000000).ToString();
        }

        public static string GetRandomYearOfBirth()
        {
            // Birth years run from 1940 to 2003.
            return _random.Next(1940, 2004).ToString();
        }

        public static TimeSpan GetRandomRunTime(int minimumMinutes, int maximumMinutes)
        {
            // The upper bound adds one minute so the maximum minute is reachable: arguments 30 and
            // 120 give 1800 to 7259 seconds, up to 120 min 59 s.
            int runTimeInSeconds = _random.Next(minimumMinutes * 60, (maximumMinutes + 1) * 60);
            return new TimeSpan(0, 0, runTimeInSeconds);
        }

        public static string[] GetRandomControlCodes(int minimumNumberOfControls, int maximumNumberOfControls)
        {
            const int MINIMUM_CONTROL_CODE = 31;
            const int MAXIMUM_CONTROL_CODE = 120;

            // The count runs from the minimum to one below the maximum, so (3, 6) gives 3, 4 or 5
            // controls. Codes run from 31 to 119 and can repeat within one course.
            int controlCodesToReturn = _random.Next(minimumNumberOfControls, maximumNumberOfControls);
            string[] controlCodes = new string[controlCodesToReturn];
            for (int i = 0; i < controlCodes.Length; i++)
            {
                controlCodes[i] = _random.Next(MINIMUM_CONTROL_CODE, MAXIMUM_CONTROL_CODE).ToString();
            }
            return controlCodes;
        }

        private static string GetRandomElement(string[] listOfElements)
        {
            // The array must not be empty: Next(0, 0) returns 0, and index 0 would then be out of
            // range.
            int index = _random.Next(0, listOfElements.Length);
            return listOfElements[index];
        }
    }
}
