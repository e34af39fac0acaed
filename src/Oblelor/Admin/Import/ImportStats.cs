using System.Collections.Generic;
using Pos.Shared;

namespace Oblelor.Admin.Import
{
    /// <summary>
    /// Counting objects that have been created, skipped or updated and associated errors (error, skip or success is mutually exclusive)
    /// </summary>
    public class Counts
    {
        public int NbCreated;
        /// <summary>
        /// The sample lists are created lazily and stay null until the first sample arrives.
        /// </summary>
        public List<string> CreatedDataSample;

        public int NbUpdated;
        public List<string> UpdatedDataSample;

        public int NbSkipped;
        public List<string> SkippedDataSample;

        public List<DataError> Errors;
    }

    public class DataError
    {
        public string Data { get; set; }
        public string Error { get; set; }

        public DataError(string data, string error)
        {
            Data = data;
            Error = error;
        }
    }

    /// <summary>
    /// Results of an import of arbitrary objects
    /// </summary>
    public class ImportStats
    {
        /// <summary>
        /// Caps each sample list at 20 entries, while the counters keep counting every record.
        /// </summary>
        const int MaxSampleKeep = 20;

        public int ImportTime { get; set; }
        public Dictionary<ObjectType, Counts> Objs = new Dictionary<ObjectType, Counts>();

        /// <summary>
        /// Creates the per-type entry on first use, so callers never receive null.
        /// </summary>
        private Counts Get(ObjectType objectType)
        {
            if (!Objs.TryGetValue(objectType, out var counts))
            {
                counts = new Counts();
                Objs[objectType] = counts;
            }

            return counts;
        }
        
        /// <summary>
        /// Errors are not capped, unlike the samples; null data is recorded as "[]".
        /// </summary>
        public void AddError(ObjectType objectType, string error, IImportDataField data)
        {
            var counts = Get(objectType);
            counts.Errors ??= new List<DataError>();
            counts.Errors.Add(new DataError(data?.ToString() ?? "[]", error));
        }

        public void AddCreated(ObjectType objectType, IImportDataField data)
        {
            var counts = Get(objectType);

            counts.NbCreated++;
            if (data != null)
            {
                counts.CreatedDataSample ??= new List<string>();
                if (counts.CreatedDataSample.Count < MaxSampleKeep)
                {
                    counts.CreatedDataSample.Add(data.ToString());
                }
            }
        }
        public void AddUpdated(ObjectType objectType, IImportDataField data)
        {
            var counts = Get(objectType);

            counts.NbUpdated++;
            if (data != null)
            {
                counts.UpdatedDataSample ??= new List<string>();
                if (counts.UpdatedDataSample.Count < MaxSampleKeep)
                {
                    counts.UpdatedDataSample.Add(data.ToString());
                }
            }

        }

        public void AddSkipped(ObjectType objectType, IImportDataField data)
        {
            var counts = Get(objectType);

            counts.NbSkipped++;
            if (data != null)
            {
                counts.SkippedDataSample ??= new List<string>();
                if (counts.SkippedDataSample.Count < MaxSampleKeep)
                {
                    counts.SkippedDataSample.Add(data.ToString());
                }
            }
        }
    }
}
