/*
 * Runs the data layer against the program's real database file, using the same queries the windows
 * use. The constructor deletes the file and rebuilds it from the embedded schema, so each test
 * starts with the ten course slots the schema makes. The private helpers at the end each open
 * their own DatabaseContext, as a window's save or load would. Assertions made after a save read
 * through a new context, so they see what reached the file rather than entities an earlier context
 * still tracks.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;
using ZalnoVik.Models;

// The tests share the program's database file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalnoVik.Tests
{
    /// <summary>
    /// Each test does what a window does with the database, with the window's own queries.
    /// </summary>
    public class DataLayerTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for every test, so this runs before each one;
        /// File.Delete gives no error when the file is absent, as on a first run.
        /// </summary>
        public DataLayerTests()
        {
            // Every test starts as the program's first start does, with no database file.
            File.Delete(DatabaseContext.DB_FILE);
            DatabaseContext.CreateIfMissing();
        }

        [Fact]
        public void Start_CreatesTheTablesAndTenCourseSlots_AndKeepsAnExistingDatabase()
        {
            var tables = new List<string>();
            using (var connection = new SQLiteConnection("Data Source=" + DatabaseContext.DB_FILE))
            {
                connection.Open();
                // Lists every table by name; the filter below drops SQLite's own tables, whose
                // names start with sqlite_, so only the schema's five tables are compared.
                var command = new SQLiteCommand("select name from sqlite_master where type = 'table' order by name", connection);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader.GetString(0));
                    }
                }
            }
            Assert.Equal(new[] { "CourseD", "CourseM", "WORKOUT_D", "WORKOUT_M", "WORKOUT_MEMBER" }, tables.Where(r => !r.StartsWith("sqlite_")));

            // WIN_CourseM lays out a button for each of rows 0 to 9.
            var DB = new DatabaseContext();
            // The ten rows come from schema.sql alone, since EF's initializer is turned off and
            // nothing here inserts slots.
            List<CourseM> slots = DB.CourseM.OrderBy(r => r.PKEY).ToList();
            Assert.Equal(10, slots.Count);
            slots[0].CourseName = "Kept";
            DB.SaveChanges();

            // The file now exists, so this returns at once; the rename of slot 0 and the count of
            // ten must both survive it, and the two fresh contexts below read them from the file.
            DatabaseContext.CreateIfMissing();

            Assert.Equal(10, new DatabaseContext().CourseM.Count());
            Assert.Equal("Kept", new DatabaseContext().CourseM.OrderBy(r => r.PKEY).First().CourseName);
        }

        [Fact]
        public void CourseSave_ReplacesTheSections_AndReaderLoadsThemInOrder()
        {
            List<CourseM> slots = new DatabaseContext().CourseM.OrderBy(r => r.PKEY).ToList();
            SaveCourse(slots[1], "Other", new List<CourseD> { new CourseD { HR_Zone = 6, TIMER = 30 } });

            // SaveCourse ignores these SECTION values of 7 and 3 and numbers by list position;
            // three minutes set through TimerTimesp becomes TIMER 180.
            var grid = new List<CourseD>
            {
                new CourseD { SECTION = 7, TimerTimesp = new TimeSpan(0, 3, 0), FILENAME = "warm.mp3" },
                new CourseD { SECTION = 3, TIMER = 95, FILENAME = "climb.mp3" }
            };
            // What the zone combo box writes: index 1 is zone 2.
            grid[0].vHR_Zone = 1;
            grid[1].vHR_Zone = 4;
            SaveCourse(slots[0], "Hills", grid);

            List<CourseD> loaded = LoadCourse(slots[0]);
            Assert.Equal("Hills", new DatabaseContext().CourseM.Find(slots[0].PKEY).CourseName);
            // Worked values: sections 7,3 are stored as 1,2; combo indices 1,4 are stored as zones
            // 2,5; TIMER 95 reads back as 1 minute 35 and as index 4.
            Assert.Equal(new long[] { 1, 2 }, loaded.Select(r => r.SECTION));
            Assert.Equal(new long[] { 2, 5 }, loaded.Select(r => r.HR_Zone));
            Assert.Equal(new long[] { 180, 95 }, loaded.Select(r => r.TIMER));
            Assert.Equal(new[] { "warm.mp3", "climb.mp3" }, loaded.Select(r => r.FILENAME));
            Assert.Equal(new TimeSpan(0, 1, 35), loaded[1].TimerTimesp);
            Assert.Equal(4, loaded[1].vHR_Zone);

            // Saving the loaded course again, one section shorter, replaces its sections.
            loaded.RemoveAt(0);
            // The remaining climb row still carries SECTION 2 and the key of its saved row, which
            // SaveCourse's delete removes before the row is added again as section 1.
            SaveCourse(slots[0], "Hills", loaded);

            List<CourseD> reloaded = LoadCourse(slots[0]);
            Assert.Single(reloaded);
            Assert.Equal(1, reloaded[0].SECTION);
            Assert.Equal("climb.mp3", reloaded[0].FILENAME);
            // The delete is limited to the saved slot's CourseM_PKEY, so slot 1's single section
            // from the start of the test is still there.
            Assert.Single(LoadCourse(slots[1]));
        }

        [Fact]
        public void SessionRecord_IsReadBackByAnalysisAndExport_AndDeletedAlone()
        {
            // Listed with 02 first, so it is the ID_Number ordering of the member query that puts
            // 01 first.
            var riders = new List<Member>
            {
                new Member { ID_Number = "02", UserName = "Guest2" },
                new Member { ID_Number = "01", UserName = "Guest1" }
            };
            WORKOUT_M session = StartSession(riders);
            WORKOUT_M other = StartSession(riders);
            // Both headers are added with PKEY 0; distinct keys show that the database assigns
            // each key and SaveChanges writes it back, which StartSession needs for the rider
            // rows.
            Assert.NotEqual(session.PKEY, other.PKEY);

            // Rider 01 gets pulse 120 at 10 s and 130 at 20 s, and rider 02 gets one sample; rider
            // 01's sample in the other session must outlive the delete.
            SaveSample(session, "01", 1, 120);
            SaveSample(session, "02", 1, 90);
            SaveSample(session, "01", 2, 130);
            SaveSample(other, "01", 1, 100);

            // BtnClose_Click writes the session's length by its key.
            DatabaseContext context = new DatabaseContext();
            // A fresh context tracks the loaded header, so SaveChanges writes the changed
            // TOTAL_TIME back to that row.
            WORKOUT_M record = context.WORKOUT_M.Where(r => r.PKEY == session.PKEY).FirstOrDefault();
            record.TOTAL_TIME = 2700;
            context.SaveChanges();

            var db = new DatabaseContext();
            WORKOUT_M saved = db.WORKOUT_M.Where(r => r.PKEY == session.PKEY).First();
            Assert.Equal(2700, saved.TOTAL_TIME);
            Assert.Equal(session.NDATE, saved.NDATE);

            List<WORKOUT_MEMBER> members = db.WORKOUT_MEMBER.Where(r => r.WORKOUT_M_PKEY == session.PKEY).OrderBy(r => r.ID_Number).ToList();
            Assert.Equal(new[] { "01.Guest1", "02.Guest2" }, members.Select(r => r.DispName));

            WORKOUT_MEMBER workoutMember = members[0];
            // Only rider 01 of this session, in ISEQ order, so the other session's pulse 100 is
            // left out.
            List<WORKOUT_D> samples = db.WORKOUT_D.Where(r => r.WORKOUT_M_PKEY == session.PKEY)
                .Where(r => r.ID_Number == workoutMember.ID_Number).OrderBy(r => r.ISEQ)
                .ToList();
            Assert.Equal(new long?[] { 120, 130 }, samples.Select(r => r.Pulse));
            Assert.Equal(new long?[] { 10, 20 }, samples.Select(r => r.TS));

            // WIN_WorkoutM's Delete.
            DatabaseContext dbEntities = new DatabaseContext();
            // EF6 sends {0} as a command parameter; each of the three statements deletes by this
            // session's key only: the header, then its samples, then its riders.
            dbEntities.Database.ExecuteSqlCommand("delete FROM WORKOUT_M where PKEY = {0}", session.PKEY);
            dbEntities.Database.ExecuteSqlCommand("delete FROM WORKOUT_D where WORKOUT_M_PKEY = {0}", session.PKEY);
            dbEntities.Database.ExecuteSqlCommand("delete FROM WORKOUT_MEMBER where WORKOUT_M_PKEY = {0}", session.PKEY);

            var after = new DatabaseContext();
            // Left are the other header, its two riders and its single sample, and no row of the
            // deleted session.
            Assert.Equal(new[] { other.PKEY }, after.WORKOUT_M.Select(r => r.PKEY));
            Assert.All(after.WORKOUT_MEMBER.ToList(), r => Assert.Equal(other.PKEY, r.WORKOUT_M_PKEY));
            Assert.Equal(2, after.WORKOUT_MEMBER.Count());
            Assert.Equal(1, after.WORKOUT_D.Count(r => r.WORKOUT_M_PKEY == other.PKEY));
            Assert.Equal(1, after.WORKOUT_D.Count());
        }

        [Fact]
        public void MemberClear_DropsTheReadings_AndKeepsTheRider()
        {
            var member = new Member
            {
                ID_Number = "07",
                UserName = "Guest7",
                Time = 1, Distance = 2, Calories = 3, WATT = 4, SPEED = 5, RPM = 6, Color = 2, LEVEL = 8, Pulse = 9,
                TS = TimeSpan.FromSeconds(10)
            };

            member.Clear();

            Assert.Equal("07", member.ID_Number);
            Assert.Equal("Guest7", member.UserName);
            // These nine nullable readings plus TS below are the ten fields Clear resets.
            Assert.All(new int?[] { member.Time, member.Distance, member.Calories, member.WATT, member.SPEED, member.RPM, member.Color, member.LEVEL, member.Pulse },
                v => Assert.Null(v));
            Assert.Null(member.TS);
        }

        /// <summary>
        /// WIN_CourseM's Save mode: renames the slot and replaces its sections, numbered from 1.
        /// </summary>
        private static void SaveCourse(CourseM courseM, string name, List<CourseD> sections)
        {
            var DB = new DatabaseContext();
            // Expects the slot row to exist; the rename is saved before any section is touched.
            DB.CourseM.Where(r => r.PKEY == courseM.PKEY).FirstOrDefault().CourseName = name;
            DB.SaveChanges();

            // The old sections are removed by raw SQL, outside the context's tracking; the new
            // rows reach the file only at the SaveChanges after the loop.
            DB.Database.ExecuteSqlCommand("delete from CourseD where CourseM_PKEY={0}", courseM.PKEY);
            // Counts positions from 1, so a list whose SECTION values are 7 and 3 is stored as 1
            // and 2.
            int SerialNo = 0;
            foreach (var ROW in sections)
            {
                SerialNo++;
                // As COMFUCT.CopyRecord copies them, the key included.
                DB.CourseD.Add(new CourseD
                {
                    PKEY = ROW.PKEY,
                    HR_Zone = ROW.HR_Zone,
                    TIMER = ROW.TIMER,
                    FILENAME = ROW.FILENAME,
                    CourseM_PKEY = courseM.PKEY,
                    SECTION = SerialNo
                });
            }
            DB.SaveChanges();
        }

        /// <summary>
        /// WIN_CourseM's Reader mode.
        /// </summary>
        private static List<CourseD> LoadCourse(CourseM courseM)
        {
            var DB = new DatabaseContext();
            return DB.CourseD.Where(r => r.CourseM_PKEY == courseM.PKEY).OrderBy(r => r.SECTION).ToList();
        }

        /// <summary>
        /// BtnStart_Click: the header first, for its key, then a row per rider.
        /// </summary>
        private static WORKOUT_M StartSession(List<Member> memberList)
        {
            DatabaseContext db = new DatabaseContext();
            var workoutM = new WORKOUT_M { PKEY = 0, CourseM_PKEY = 0, NDATE = new DateTime(2026, 12, 14, 9, 30, 15) };
            db.WORKOUT_M.Add(workoutM);
            // Saving the header first fills in its generated PKEY, which each rider row below
            // takes as WORKOUT_M_PKEY.
            db.SaveChanges();

            foreach (var item in memberList)
            {
                db.WORKOUT_MEMBER.Add(new WORKOUT_MEMBER { WORKOUT_M_PKEY = workoutM.PKEY, ID_Number = item.ID_Number, UserName = item.UserName });
            }
            db.SaveChanges();
            return workoutM;
        }

        /// <summary>
        /// UC_WorkoutItem3.SaveToDB for the COUNT-th sample of a rider, taken every ten seconds.
        /// </summary>
        private static void SaveSample(WORKOUT_M workoutM, string id_Number, long COUNT, int pulse)
        {
            // TS is 10 times COUNT seconds, stored as whole seconds, so COUNT 2 gives 20; ISEQ
            // takes COUNT so that reads can order the samples.
            var member = new Member { ID_Number = id_Number, Pulse = pulse, RPM = 80, WATT = 200, Color = 3, TS = TimeSpan.FromSeconds(10 * COUNT) };
            DatabaseContext def = new DatabaseContext();
            def.WORKOUT_D.Add(new WORKOUT_D
            {
                Pulse = member.Pulse,
                RPM = member.RPM,
                WATT = member.WATT,
                Color = member.Color,
                TS = (long)member.TS.Value.TotalSeconds,
                ISEQ = COUNT,
                ID_Number = member.ID_Number,
                WORKOUT_M_PKEY = workoutM.PKEY
            });
            def.SaveChanges();
        }
    }
}
