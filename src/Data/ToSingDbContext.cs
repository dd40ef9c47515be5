/*
 * Maps the karaoke library to an Entity Framework Core model: tracks, the one synced-lyrics record
 * each track can have and that record's lines, the saved playback queue, and key-value settings.
 * OnModelCreating sets unique and lookup indexes, cascade deletes that run from a track down to
 * its lyrics and lines and to any queue rows that reference it, and seeds ten default settings.
 */
using Microsoft.EntityFrameworkCore;
using ToSing.Data.Entities;

namespace ToSing.Data;

public class ToSingDbContext : DbContext
{
    public ToSingDbContext(DbContextOptions<ToSingDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set is an expression-bodied property that calls Set&lt;T&gt;() on every read instead of
    /// keeping a stored field.
    /// </summary>
    public DbSet<Track> Tracks => Set<Track>();
    public DbSet<SyncedLyrics> SyncedLyrics => Set<SyncedLyrics>();
    public DbSet<LyricLine> LyricLines => Set<LyricLine>();
    public DbSet<QueueItem> QueueItems => Set<QueueItem>();
    public DbSet<AppSettings> AppSettings => Set<AppSettings>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Track configuration
        modelBuilder.Entity<Track>(entity =>
        {
            // The unique index stops the same source path from being stored as two tracks, so
            // saving a duplicate path fails at the database.
            entity.HasIndex(e => e.OriginalFilePath).IsUnique();
            entity.HasIndex(e => e.FileHash);
            entity.HasIndex(e => e.ProcessingStatus);
            entity.HasIndex(e => new { e.Artist, e.Title });

            // One-to-one with the foreign key on SyncedLyrics.TrackId, so deleting a track deletes
            // its lyrics and, through the rule below, their lines.
            entity.HasOne(e => e.SyncedLyrics)
                  .WithOne(e => e.Track)
                  .HasForeignKey<SyncedLyrics>(e => e.TrackId)
                  .OnDelete(DeleteBehavior.Cascade);
        });

        // SyncedLyrics configuration
        modelBuilder.Entity<SyncedLyrics>(entity =>
        {
            entity.HasMany(e => e.Lines)
                  .WithOne(e => e.SyncedLyrics)
                  .HasForeignKey(e => e.SyncedLyricsId)
                  .OnDelete(DeleteBehavior.Cascade);
        });

        // LyricLine configuration
        modelBuilder.Entity<LyricLine>(entity =>
        {
            // The composite index serves reading one lyric set's lines in LineIndex order.
            entity.HasIndex(e => new { e.SyncedLyricsId, e.LineIndex });
        });

        // QueueItem configuration
        modelBuilder.Entity<QueueItem>(entity =>
        {
            // The index is not unique, so the queue service, not the database, keeps positions
            // contiguous.
            entity.HasIndex(e => e.Position);

            // WithMany() has no navigation on Track, so a track can sit in the queue many times,
            // and deleting it removes every queue row that points to it.
            entity.HasOne(e => e.Track)
                  .WithMany()
                  .HasForeignKey(e => e.TrackId)
                  .OnDelete(DeleteBehavior.Cascade);
        });

        // AppSettings configuration
        modelBuilder.Entity<AppSettings>(entity =>
        {
            // Seeded rows carry fixed Ids because HasData needs explicit keys, and each value is
            // stored as text with ValueType naming its CLR type.
            entity.HasIndex(e => e.Key).IsUnique();

            // Seed default settings
            entity.HasData(
                new AppSettings { Id = 1, Key = "MusicFolderPath", Value = "", ValueType = "System.String" },
                new AppSettings { Id = 2, Key = "ProcessedFolderPath", Value = "", ValueType = "System.String" },
                new AppSettings { Id = 3, Key = "ScanIntervalMinutes", Value = "5", ValueType = "System.Int32" },
                new AppSettings { Id = 4, Key = "MasterVolume", Value = "80", ValueType = "System.Int32" },
                new AppSettings { Id = 5, Key = "VocalsVolume", Value = "30", ValueType = "System.Int32" },
                new AppSettings { Id = 6, Key = "Theme", Value = "Dark", ValueType = "System.String" },
                new AppSettings { Id = 7, Key = "FullscreenOnPlay", Value = "false", ValueType = "System.Boolean" },
                new AppSettings { Id = 8, Key = "ShowLyricsPreview", Value = "true", ValueType = "System.Boolean" },
                new AppSettings { Id = 9, Key = "AutoAdvanceQueue", Value = "true", ValueType = "System.Boolean" },
                new AppSettings { Id = 10, Key = "EnablePitchAnalysis", Value = "false", ValueType = "System.Boolean" }
            );
        });
    }
}
