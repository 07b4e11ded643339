/*
 * Maps the entities in this namespace to tables through Entity Framework Core, on SQLite unless
 * the caller passes other options. OnModelCreating builds two value converters and a list comparer
 * first, then sets each entity's key, relationships and indexes in turn. Most keys are marked as
 * never generated, so callers must assign them before adding rows. Each unit has at most one
 * article, video, game and exam, and deleting a unit cascades to those rows.
 */
using Milavo.Offline.Services.Common.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;

namespace Milavo.Offline.Services.Common.Contexts
{
    public class MainDbContext : DbContext
    {
        public MainDbContext() { }
        /// <summary>
        /// Options passed here usually configure the provider; when they do, IsConfigured is true
        /// and OnConfiguring leaves them untouched.
        /// </summary>
        public MainDbContext(DbContextOptions<MainDbContext> options) : base(options) { }

        public DbSet<User> Users { get; set; }
        public DbSet<Account> Accounts { get; set; }
        public DbSet<Course> Courses { get; set; }
        public DbSet<Chapter> Chapters { get; set; }
        public DbSet<Unit> Units { get; set; }
        public DbSet<Attachment> Attachments { get; set; }
        public DbSet<Article> Articles { get; set; }
        public DbSet<Video> Videos { get; set; }
        public DbSet<Game> Games { get; set; }
        public DbSet<Command> Commands { get; set; }
        
         public DbSet<Exam> Exams { get; set; }
         public DbSet<ExamSettings> ExamSettings { get; set; }
         public DbSet<ExamQuestion> ExamQuestions { get; set; }
         public DbSet<CompletedUnit> CompletedUnits { get; set; }
         public DbSet<TakenExam> TakenExams { get; set; }
        public DbSet<UserTask> UserTasks { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Only falls back to the local file when no options were passed in, so the
            // parameterless constructor always opens milavo.db in the working directory.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlite("Data Source=milavo.db");
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Global converters for SQLite compatibility
            var dateOnlyConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateOnly?, DateTime?>(
                v => v.HasValue ? v.Value.ToDateTime(TimeOnly.MinValue) : null,
                v => v.HasValue ? DateOnly.FromDateTime(v.Value) : null
            );

            // Stores a string list as one JSON array text column: a list with "math" and "art"
            // becomes the text ["math","art"] and reads back as a new two-item list; the null
            // options mean default serializer settings.
            var stringListConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<List<string>, string>(
                v => v == null ? null : JsonSerializer.Serialize(v, (JsonSerializerOptions)null),
                v => v == null ? null : JsonSerializer.Deserialize<List<string>>(v, (JsonSerializerOptions)null)
            );

            // Without this comparer EF would compare the list by reference, so adding to or
            // removing from the same list instance would not be saved. Equality is
            // order-sensitive, so reordering tags counts as a change; the XOR hash ignores order,
            // which still gives equal lists equal hashes. The snapshot copies the list with ToList
            // so later in-place edits show up against it.
            var stringListComparer = new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<List<string>>(
                (a, b) => ReferenceEquals(a, b) || (a != null && b != null && a.SequenceEqual(b)),
                v => v == null ? 0 : v.Aggregate(0, (h, s) => h ^ (s == null ? 0 : s.GetHashCode())),
                v => v == null ? null : v.ToList()
            );

            // Users - UID is PK (client-generated)
            modelBuilder.Entity<User>(e =>
            {
                // ValueGeneratedNever stops EF from expecting the database to create the key; the
                // caller's UID is inserted as given, and a second row with the same UID fails as a
                // duplicate.
                e.Property(p => p.UID).ValueGeneratedNever();
                
                // Account 1:N
                e.HasOne(u => u.Account)
                 .WithMany(a => a.Users)
                 .HasForeignKey(u => u.AccountId);

                // User-Course M:N
                e.HasMany(u => u.Courses)
                 .WithMany(c => c.Users)
                 .UsingEntity(j => j.ToTable("UserCourses"));
            });

            // Account - UID is PK
            modelBuilder.Entity<Account>(e =>
            {
                e.Property(p => p.UID).ValueGeneratedNever();

                // Repeats the Account–User relationship already set from the User side; EF merges
                // both into one, so a change to its key or navigations must be made in both
                // places.
                e.HasMany(a => a.Users)
                 .WithOne(u => u.Account)
                 .HasForeignKey(u => u.AccountId);

                e.HasMany(a => a.Courses)
                .WithMany(c => c.Accounts)
                .UsingEntity(j => j.ToTable("AccountCourses"));
            });

            // Course - ID is PK (client-generated)
            modelBuilder.Entity<Course>(e =>
            {
                e.Property(p => p.ID).ValueGeneratedNever();
                
                // The comparer is set on the property metadata so change tracking uses it for Tags
                // instead of reference equality.
                e.Property(p => p.Tags).HasConversion(stringListConverter)
                 .Metadata.SetValueComparer(stringListComparer);

                // Expires is stored as a date-time at midnight and read back with the time part
                // dropped, so a stored value of 14:30 on some day comes back as just that day.
                e.Property(p => p.Expires).HasConversion(dateOnlyConverter);
            });

            // Chapter - ID is PK (client-generated)
            modelBuilder.Entity<Chapter>(e =>
            {
                e.Property(p => p.ID).ValueGeneratedNever();

                e.HasOne(c => c.Course)
                 .WithMany(c => c.Chapters)
                 .HasForeignKey(c => c.CourseId);

                // Matches lookups of a course's chapters ordered by SortID; the index is not
                // unique, so two chapters of one course may share a SortID.
                e.HasIndex(c => new { c.CourseId, c.SortID });
            });

            // Unit - ID is PK (client-generated)
            modelBuilder.Entity<Unit>(e =>
            {
                e.Property(p => p.ID).ValueGeneratedNever();

                e.HasOne(u => u.Chapter)
                 .WithMany(c => c.Units)
                 .HasForeignKey(u => u.ChapterId);

                // Same pattern as for chapters: a chapter's units by SortID, with duplicate
                // SortIDs allowed.
                e.HasIndex(u => new { u.ChapterId, u.SortID });
            });

            // Attachment - ID is PK (client-generated)
            modelBuilder.Entity<Attachment>(e =>
            {
                e.Property(p => p.ID).ValueGeneratedNever();

                e.HasOne(a => a.Unit)
                 .WithMany(u => u.Attachments)
                 .HasForeignKey(a => a.UnitId);
                
                // Many attachments per unit, unlike the one-to-one content types below, so this
                // index is not unique.
                e.HasIndex(a => a.UnitId);
            });

            // Article, Video, Game - UID is PK (client-generated)
            modelBuilder.Entity<Article>(e =>
            {
                e.Property(p => p.UID).ValueGeneratedNever();

                // One-to-one with the foreign key on Article; deleting a Unit deletes its Article.
                e.HasOne(a => a.Unit)
                 .WithOne(u => u.Article)
                 .HasForeignKey<Article>(a => a.UnitId)
                 .OnDelete(DeleteBehavior.Cascade);

                // The unique index keeps it to one article per unit in the database itself, not
                // only in the model.
                e.HasIndex(a => a.UnitId).IsUnique();
            });

            modelBuilder.Entity<Video>(e =>
            {
                e.Property(p => p.UID).ValueGeneratedNever();

                // Same one-to-one, cascading link to a unit as Article, for videos.
                e.HasOne(v => v.Unit)
                 .WithOne(u => u.Video)
                 .HasForeignKey<Video>(v => v.UnitId)
                 .OnDelete(DeleteBehavior.Cascade);

                e.HasIndex(v => v.UnitId).IsUnique();
            });

            modelBuilder.Entity<Game>(e =>
            {
                e.Property(p => p.UID).ValueGeneratedNever();

                // Same one-to-one, cascading link to a unit as Article, for games.
                e.HasOne(g => g.Unit)
                 .WithOne(u => u.Game)
                 .HasForeignKey<Game>(g => g.UnitId)
                 .OnDelete(DeleteBehavior.Cascade);

                e.HasIndex(g => g.UnitId).IsUnique();
            });

            // Exam - ID is PK (client-generated)
             modelBuilder.Entity<Exam>(e =>
             {
                 e.Property(p => p.ID).ValueGeneratedNever();

                 e.HasOne(x => x.Unit)
                  .WithOne(u => u.Exam)
                  .HasForeignKey<Exam>(x => x.UnitId)
                  .OnDelete(DeleteBehavior.Cascade);

                  // Deleting an exam deletes its settings, and a unit delete cascades through the
                  // exam down to them.
                  e.HasOne(x => x.Settings)
                   .WithOne(s => s.Exam)
                   .HasForeignKey<ExamSettings>(s => s.ExamId)
                   .OnDelete(DeleteBehavior.Cascade);
              });

              modelBuilder.Entity<ExamSettings>(e =>
              {
                  // ExamId is both key and foreign key, so each settings row shares its exam's ID
                  // and there can be only one per exam.
                  e.HasKey(s => s.ExamId);
              });

              // ExamQuestion
              modelBuilder.Entity<ExamQuestion>(e =>
              {
                  e.Property(p => p.ID).ValueGeneratedNever();

                  e.HasOne(q => q.Exam)
                   .WithMany(ex => ex.Questions)
                   .HasForeignKey(q => q.ExamId);

                   e.HasIndex(q => q.ExamId);
               });

               // CompletedUnit
              modelBuilder.Entity<CompletedUnit>(e =>
              {
                  // A completion is unique per account, course, unit and user; adding the same
                  // combination twice fails as a duplicate key.
                  e.HasKey(c => new { c.AccountUID, c.CourseID, c.UnitID, c.UserUID });
                  // The key leads with AccountUID, so this index leads with UserUID for lookups by
                  // user, course and unit without the account.
                  e.HasIndex(c => new { c.UserUID, c.CourseID, c.UnitID });
              });

               // TakenExam
              modelBuilder.Entity<TakenExam>(e =>
              {
                  e.Property(p => p.ID).ValueGeneratedNever();
                  // The explicit name fixes the index name in the schema instead of the one EF
                  // would derive from the properties.
                  e.HasIndex(t => new { t.UserUID, t.ExamID }).HasDatabaseName("IX_TakenExam_User_Exam");
               });

               // UserTask
              modelBuilder.Entity<UserTask>(e =>
              {
                  e.Property(p => p.ID).ValueGeneratedNever();
                  // Column order lets queries filter on user alone, user and unit, or all three
                  // including status.
                  e.HasIndex(t => new { t.UserUid, t.UnitID, t.StatusID });
              });

            // Commands - Key (UID) is PK
            modelBuilder.Entity<Command>(e =>
            {
                e.Property(p => p.Key).ValueGeneratedNever();
                // Lets commands be read in Created order without scanning the whole table.
                e.HasIndex(p => p.Created);
            });
        }
    }
}
