// Stand-in for the CDPNet/WDObjNet parameter types: the column bindings and options that
// WdObjectLibrary.UpdateEmdsParameters takes.
using WDObjNet;

namespace WDObjNet
{
    public enum cdpparamtypes
    {
        /// <summary>A column rated against a lowest criterion.</summary>
        PT_CRITICAL,
        /// <summary>A key or display column carried along.</summary>
        PT_FIELD,
        PT_OPTION,
    }

    /// <summary>Engine options: add the scores to the data table (copy the input columns); no summary score.</summary>
    public enum cdppt_engoptions
    {
        PTENG_ADD2DTMTD,
        PTENG_NOSUMSCR,
    }

    /// <summary>Result options: which results the engine keeps.</summary>
    public enum cdppt_resoptions
    {
        PTRES_CRITVALUES,
        PTRES_TREEVALUES,
        PTRES_LOWEST,
    }
}

namespace CDPNet
{
    public class EMDSParameter_CDP
    {
        /// <summary>A column: rated against <paramref name="hblockId"/>, or a key or display column.</summary>
        public EMDSParameter_CDP(int id, string columnName, string modelName, int hblockId, bool isPrimaryKey = false, bool isDisplayField = false)
        {
            ColumnName = columnName;
            HBlockId = hblockId;
            IsPrimaryKey = isPrimaryKey;
            IsDisplayField = isDisplayField;
            IsInput = true;
            ParemType = isPrimaryKey || isDisplayField ? cdpparamtypes.PT_FIELD : cdpparamtypes.PT_CRITICAL;
        }

        public EMDSParameter_CDP(cdppt_engoptions option, bool flag, int section)
        {
            EngineOption = option;
            Flag = flag;
            ParemType = cdpparamtypes.PT_OPTION;
        }

        /// <summary>A result option; the stand-in keeps all results, so it records nothing.</summary>
        public EMDSParameter_CDP(cdppt_resoptions option, int section, int value)
        {
            ParemType = cdpparamtypes.PT_OPTION;
        }

        public string ColumnName { get; init; }
        public bool IsInput { get; init; }
        public bool IsOutput { get; init; }
        public cdpparamtypes ParemType { get; }

        internal int HBlockId { get; }
        internal bool IsPrimaryKey { get; }
        internal bool IsDisplayField { get; }
        internal cdppt_engoptions? EngineOption { get; }
        internal bool Flag { get; }
    }
}
