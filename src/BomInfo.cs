/*
 * Models a bill-of-materials tree in which each node holds one row's identifiers, its quantity as
 * raw text, its logs and its CAD instruction sets, and links to its parent and children. The
 * quantity is kept only as the string QtyStr, and Qty parses it again on every read.
 * GetAllChildren walks the Children lists recursively to flatten the subtree below a node.
 * CustomCADCommands groups named key/value lists with three yes/no flags, and each flag stores its
 * value in a string property so that text from a spreadsheet can be read as a boolean.
 */
using System;
using System.Collections.Generic;

namespace Jalnovik.EDS.ValtaNix
{
    public class BomInfo
    {
        /// <summary>
        /// Starts LimitCheck as true and gives every list except InputParameter and
        /// InternalParameter an empty instance; props, those two parameter lists and Parent stay
        /// null until a caller assigns them.
        /// </summary>
        public BomInfo()
        {
            Children = new List<BomInfo>();
            Log = new List<string>();
            ErrLog = new List<string>();
            LimitCheck = true;
            CadCommandsList = new List<CustomCADCommands>();
        }

        public Guid Id { get; set; }

        public int Row { get; set; }

        public int Level { get; set; }
        public string Lev { get; set; }

        public string DrawingNo { get; set; }

        public string PartNo { get; set; }

        /// <summary>
        /// Parsed from QtyStr on each read, so it always reflects the current text: "2.5" gives
        /// 2.5, while null, empty or non-numeric text such as "abc" gives null rather than 0.
        /// </summary>
        public double? Qty
        {
            get
            {
                double qty = 0;
                if (double.TryParse(QtyStr, out qty))
                {
                    return qty;
                }
                return null;
            }
        }

        public string Remark { get; set; }

        public string Desc { get; set; }

        public string PackageNo { get; set; }

        public string Uom { get; set; }

        public string X { get; set; }


        public IDictionary<string, string> props { get; set; }

        /// <summary>
        /// Callers may replace this with null, which is why GetAllChildren, FillBoms and ToString
        /// each check it before use.
        /// </summary>
        public IList<BomInfo> Children { get; set; }

        /// <summary>
        /// Nothing in this class sets Parent; adding a node to a Children list leaves that node's
        /// Parent unchanged.
        /// </summary>
        public BomInfo Parent { get; set; }

        public IList<CustomKeyValue> InputParameter { get; set; }
        public IList<CustomKeyValue> InternalParameter { get; set; }


        public bool LimitCheck { get; set; }
        public IList<string> ErrLog { get; set; }
        public IList<string> Log { get; set; }
        public string QtyStr { get; set; }
        public string FilePath { get; set; }


        public IList<CustomCADCommands> CadCommandsList { get; set; }

        /// <summary>
        /// Returns the descendants in depth-first pre-order and leaves out the node itself. For a
        /// node A with children B and D, where B has a child C, the result is [B, C, D]. A node
        /// with no children or with null Children returns an empty list.
        /// </summary>
        public IList<BomInfo> GetAllChildren()
        {
            IList<BomInfo> list = new List<BomInfo>();

            if (Children != null)
            {
                foreach (var item in Children)
                {
                    FillBoms(item, list);
                }
            }
            return list;
        }

        /// <summary>
        /// Adds each node before recursing into its children, so every parent comes before its own
        /// subtree in the shared output list.
        /// </summary>
        private static void FillBoms(BomInfo bomInfo, IList<BomInfo> bomInfos)
        {
            bomInfos.Add(bomInfo);
            if (bomInfo.Children != null)
            {
                foreach (var item in bomInfo.Children)
                {
                    FillBoms(item, bomInfos);
                }
            }
        }


        /// <summary>
        /// The placeholders are out of argument order, so Lev ({4}) follows Row. For example, Row
        /// 3, Lev "1.2", PartNo "P-1", QtyStr "2" and two children give "3:1.2 P-1 Qty:2
        /// Children:2".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{4} {1} Qty:{2} Children:{3}",
                Row, PartNo, QtyStr, Children != null ? Children.Count : 0
                ,Lev);
        }
    }

    /// <summary>
    /// CAD专用属性类
    /// </summary>
    public class CustomCADCommands
    {

        /// <summary>
        /// 定制化属性，用于表格校验的属性
        /// </summary>
        public List<KeyValuePair<string, object>> CADPropertyDataList = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// 尺寸图号，key = CirAll,PosAryCir，多值用号分隔
        /// </summary>
        public List<KeyValuePair<string, object>> CADDimensionsList = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// 子件状态占位符。子件suppress与resume指令信息,key=config名称，value=状态，YES=Resume,NO=Suppress
        /// </summary>
        public List<KeyValuePair<string, object>> CADChildStatusDataList = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// 采用的Feature（其他功能的子件）suppress与resume指令(多次该动作)信息
        /// </summary>
        public List<KeyValuePair<string, object>> CADFeatureDataList = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Comps占位符
        /// </summary>
        public List<KeyValuePair<string, object>> CADCompsList = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// SystemParam占位符
        /// </summary>
        public List<KeyValuePair<string, object>> CADSystemParam = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Layer占位符
        /// </summary>
        public List<KeyValuePair<string, object>> CADLayer = new List<KeyValuePair<string, object>>();

        public List<KeyValuePair<string, object>> CADDrwLayer = new List<KeyValuePair<string, object>>();

        public List<KeyValuePair<string, object>> CADDrwTol = new List<KeyValuePair<string, object>>();

        public List<KeyValuePair<string, object>> CADDrwView = new List<KeyValuePair<string, object>>();

        public List<KeyValuePair<string, object>> CADDrwViewScale = new List<KeyValuePair<string, object>>();

        public List<KeyValuePair<string, object>> CADDwgNumericVal = new List<KeyValuePair<string, object>>();

        public List<KeyValuePair<string, object>> CADDwgStringVal = new List<KeyValuePair<string, object>>();

        public List<KeyValuePair<string, object>> CADDwgTableVal = new List<KeyValuePair<string, object>>();


        /// <summary>
        /// 引用的CAD类型
        /// </summary>
        public string CadType { set; get; }
        /// <summary>
        /// 引用的零件编号
        /// </summary>
        public string ModelName { get; set; }
        /// <summary>
        /// 引用零件的配置
        /// </summary>
        public string ReferenceConfig { get; set; }

        /// <summary>
        /// 是否是关联模型
        /// </summary>
        public bool RelevanceModel
        {
            // True for any non-empty text other than N, NO, FALSE (compared case-insensitively), 0
            // or 否. So "yes", "Y" and "x" all give true, while "no" and null give false.
            get
            {
                var val = RelevanceModelEx;
                return !string.IsNullOrEmpty(val) && val.ToUpper() != "N" &&
                   val.ToUpper() != "NO" && val.ToUpper() != "FALSE" && val != "0" && val.ToUpper() != "否";
            }
            // Writes back only "YES" or "NO", so setting the flag replaces whatever text was there
            // before, such as "Y".
            set
            {
                RelevanceModelEx = value ? "YES" : "NO";
            }
        }

        /// <summary>
        /// 是否是关联模型，用于Excel返回的时候操作
        /// </summary>
        public string RelevanceModelEx
        {
            get;
            set;
        }

        /// <summary>
        /// 是否是工程图
        /// </summary>
        public bool EngineeringDrawing
        {
            // Uses the same rule as RelevanceModel, applied to EngineeringDrawingEx.
            get
            {
                var val = EngineeringDrawingEx;
                return !string.IsNullOrEmpty(val) && val.ToUpper() != "N" &&
                   val.ToUpper() != "NO" && val.ToUpper() != "FALSE" && val != "0" && val.ToUpper() != "否";
            }
            // Writes back only "YES" or "NO", replacing any earlier text.
            set
            {
                EngineeringDrawingEx = value ? "YES" : "NO";
            }
        }
        /// <summary>
        /// 是否是工程图,用于Excel返回的时候操作
        /// </summary>
        public string EngineeringDrawingEx
        {
            get;
            set;
        }

        /// <summary>
        /// 是否是展示图
        /// </summary>
        public bool ExpandedDrawing
        {
            // Uses the same rule as RelevanceModel, applied to ExpandedDrawingEx.
            get
            {
                var val = ExpandedDrawingEx;
                return !string.IsNullOrEmpty(val) && val.ToUpper() != "N" &&
                   val.ToUpper() != "NO" && val.ToUpper() != "FALSE" && val != "0" && val.ToUpper() != "否";
            }
            // Writes back only "YES" or "NO", replacing any earlier text.
            set
            {
                ExpandedDrawingEx = value ? "YES" : "NO";
            }
        }
        /// <summary>
        /// 是否是展示图,用于Excel返回的时候操作
        /// </summary>
        public string ExpandedDrawingEx
        {
            get;
            set;
        }
    }

}
