/*
 * Synchronization settings for the content service. They cover which content types are indexed,
 * whether indexing runs at all or on events, batch size and concurrency, text extraction from
 * media, the age limit for delta-sync activity and menu data, and menu synchronization. Include
 * and Exclude are get-only objects, so they are configured through their members. Exclude is also
 * left out of JSON serialization. Internal members hold fixed depth limits, the nullability switch
 * and the status-polling settings of the scheduled job.
 */
using System;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Graph.Cms.Configuration
{
    public class GraphCmsOptions
    {
        /// <summary>
        /// Include content types and properties via the UI => this turns off all other properties 
        /// </summary>
        public bool OnlyIndexIncludedContentTypes { get; set; } = false;

        /// <summary>
        /// Includes content types and properties that are not included by default => Media, Product, System pages ...
        /// </summary>        
        public IncludeContent Include { get; } = new IncludeContent();
        /// <summary>
        /// Excludes content types and properties => complimentary to the above setting
        /// </summary>
        [JsonIgnore]
        public ExcludeContent Exclude { get; } = new ExcludeContent();

        public bool IndexingEnabled { get; set; } = true;

        public bool EventIndexingEnabled { get; set; } = true;

        public bool IndexReferencingContent { get; set; } = true;

        public ContentVersionSyncMode ContentVersionSynchronizationMode { get; set; } = ContentVersionSyncMode.All;

        /// <summary>
        /// A value below 1 fails validation wherever data annotations are checked.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int BatchMaxConcurrency { get; set; } = 3;

        public int BatchMaxCount { get; set; } = 100;

        public bool ExtractTextFromMediaData { get; set; } = true;

        public int ExtractTextFromMediaDataMaxSize { get; set; } = 5242880;

        /// <summary>
        ///  Remove content version activities and menu data that are older than indicated time. Min value is 5 min,
        ///  max recommended is 7 days. Set to 0 to disable this feature.
        /// </summary>
        public TimeSpan DeltaSyncActivitiesMaxAge { get; set; } = TimeSpan.FromDays(2);

        public bool SyncMenuEnabled { get; set; } = true;

        /// <summary>
        /// The largest request, in bytes, that one content item may take when it is sent.
        /// </summary>
        public int RequestMaxSize { get; set; } = 10485760;

        public bool OversizedContentCooldownEnabled { get; set; } = true;

        public TimeSpan OversizedContentMaxCooldown { get; set; } = TimeSpan.FromMinutes(60);

        /// <summary>
        /// Unless set, the number of processors times ConcurrencyPerProcessor, at least 1.
        /// </summary>
        public int ContentListingMaxConcurrency
        {
            get => _contentListingMaxConcurrency ?? Math.Max(1, (int)(Environment.ProcessorCount * ConcurrencyPerProcessor));
            set => _contentListingMaxConcurrency = value;
        }

        private int? _contentListingMaxConcurrency;

        public double ConcurrencyPerProcessor { get; set; } = 1;

        public bool EnableAsyncSlotProvisioning { get; set; } = true;

        public ProvisioningSettings ProvisioningSettings { get; set; } = new();

        public bool IndexAssetMetadata { get; set; } = true;

        public int MaxRichTextNestingDepth { get; set; } = 64;

        public string? MediaHost { get; set; }

        /// <summary>
        /// JsonInclude lets this internal property take part in JSON serialization.
        /// </summary>
        [JsonInclude]
        internal bool EnableNullability { get; set; } = true;

        /// <summary>
        /// Has no value of its own; it always follows EnableNullability.
        /// </summary>
        internal bool UsePublishStatusAsFallbackInId => EnableNullability;
        /// <summary>
        /// Both depth limits are get-only with initializers, so every instance has 3 and 7.
        /// </summary>
        internal int MaxLevelsOfReferencingContent { get; } = 3;

        internal int MaxLevelsOfExpandingContent { get; } = 7;

        internal int MaxLevelsOfExpandingPages { get; set; } = 1;

        internal ScheduleJobSettings SyncJobSettings { get; set; } = new();
    }

    /// <summary>
    /// Polling settings for the scheduled job: whether to wait for a final result, how often to
    /// check status, how long to pause after a failed check, and how often to report progress.
    /// </summary>
    internal class ScheduleJobSettings
    {
        public bool WaitUntilFinalResult { get; set; } = true;

        public TimeSpan CheckStatusInterval { get; set; } = Constants.ScheduleJob.CheckStatusInterval;

        public TimeSpan CheckStatusSleepOnFailure { get; set; } = Constants.ScheduleJob.CheckStatusSleepOnFailure;

        public TimeSpan JobStatusReportInterval { get; set; } = TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Polling settings for slot provisioning operations: how often to check, and how long to wait.
    /// </summary>
    public class ProvisioningSettings
    {
        public TimeSpan PollingInterval { get; set; } = TimeSpan.FromSeconds(5);

        public TimeSpan PollingTimeout { get; set; } = TimeSpan.FromMinutes(30);
    }
}
