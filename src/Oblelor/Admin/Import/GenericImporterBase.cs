/*
 * Provides the bookkeeping shared by importers: the database, an ImportStats collector, a
 * stopwatch started at construction and the row being processed. Subclasses must set
 * CurrentDataField before calling SkipIfNeeded or any Add method, since every statistic is
 * recorded against that row and the default object type.
 */
namespace Oblelor.Admin.Import;

using System.Diagnostics;
using Pos.Shared;

public abstract class GenericImporterBase
{
    public IDatabase Db;

    private readonly ObjectType _defaultObjectType;
    public ISettings Settings => Db.Settings;
    public ImportStats Stats = new();

    private readonly Stopwatch _stopwatch = new();
    protected IImportDataField CurrentDataField;

    public const string ErrorMissingField = "champs manquant";

    protected GenericImporterBase(IDatabase db, ObjectType defaultType)
    {
        Db = db;
        _defaultObjectType = defaultType;
        _stopwatch.Start();
    }

    public ImportStats GetStats()
    {
        // Elapsed time is measured from construction, not from the first row.
        Stats.ImportTime = (int)_stopwatch.ElapsedMilliseconds;
        return Stats;
    }

    /// <summary>
    /// Outcomes: a new record without a minimal field is an error; new under update-only, or
    /// existing under create-only, is skipped; otherwise it is counted as created or updated and
    /// false is returned. The count is recorded before the caller saves.
    /// </summary>
    protected bool SkipIfNeeded(bool isNew, ImportOptions options)
    {
        if (isNew)
        {
            if (!CurrentDataField.HasMinimalField())
            {
                AddError(ErrorMissingField);
                return true;
            }

            if (options.IsUpdateOnly)
            {
                AddSkipped();
                return true;
            }

            AddCreated();
        }
        else
        {
            if (options.IsCreateOnly)
            {
                AddSkipped();
                return true;
            }

            AddUpdated();
        }

        return false;
    }

    protected void AddSkipped()
    {
        Stats.AddSkipped(_defaultObjectType, CurrentDataField);
    }

    protected void AddCreated()
    {
        Stats.AddCreated(_defaultObjectType, CurrentDataField);
    }

    protected void AddUpdated()
    {
        Stats.AddUpdated(_defaultObjectType, CurrentDataField);
    }

    public void AddError(string reason)
    {
        Stats.AddError(_defaultObjectType, reason, CurrentDataField);
    }
}
