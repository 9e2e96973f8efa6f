#region Imports 

using Microsoft.SharePoint;

using System;

#endregion NameSpaces

namespace AlveRex.Blogs.WebControls
{

    /// <summary>
    /// Plain holder for one summary entry; it does no validation, so any property may be left at
    /// its default.
    /// </summary>
    public sealed class  RollupItem
    {

        #region Class Level Variables

        private SPUser _User;
        private Guid _EntityID;
        /// <summary>
        /// String fields start empty rather than null so readers can concatenate them without
        /// checks; only EntityDescription starts null.
        /// </summary>
        private string _EntityURL = string.Empty;
        private string _EntityDisplayName = string.Empty;
        private string _ParentEntityDisplayName = string.Empty;
        private string _ParentEntityURL = string.Empty;
        /// <summary>
        /// Created and Modified stay DateTime.MinValue until set.
        /// </summary>
        private DateTime _Created;
        private DateTime _Modified;
        private int _EntityCount;
        private string _EntityDescription;
        
        #endregion

        public RollupItem() { }

        #region Properties

        public Guid EntityID
        {
            get { return _EntityID; }
            set { _EntityID = value; }
        }

        /// <summary>
        /// May be null when no user has been assigned.
        /// </summary>
        public SPUser User
        {
            get { return _User; }
            set {  _User = value; }
        }

        public DateTime Created
        {
            get { return _Created; }
            set { _Created = value; }
        }

        public DateTime Modified
        {
            get { return _Modified; }
            set { _Modified = value; }
        }

        public string EntityURL
        {
            get { return _EntityURL; }
            set { _EntityURL = value; }
        }

        public string EntityDisplayName
        {
            get { return _EntityDisplayName; }
            set { _EntityDisplayName = value; }
        }

        public string ParentEntityDisplayName
        {
            get { return _ParentEntityDisplayName; }
            set { _ParentEntityDisplayName = value; }
        }

        public string ParentEntityURL
        {
            get { return _ParentEntityURL; }
            set { _ParentEntityURL = value; }
        }


        public int EntityCount
        {
            get { return _EntityCount; }
            set { _EntityCount = value; }
        }

        public string EntityDescription
        {
            get { return _EntityDescription; }
            set { _EntityDescription = value; }
        }

        #endregion
        
    } // End Class

}
