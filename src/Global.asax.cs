namespace TwitterWebPart
{
    using System;
    using System.Data.SqlClient;
    using Microsoft.SharePoint;

    /// <summary>
    /// class holding the basic functionalities of the web part.
    /// </summary>
    class Global
    {
        /// <summary>
        /// Gets the accesstoken of a user.
        /// </summary>
        /// <returns>list item</returns>
        public static SPListItem GetUserByUserID(string userId)
        {
            try
            {
                SPSite oSPS = new SPSite(SPContext.Current.Web.Url);
                SPWeb oSPW;

                using (oSPS)
                {
                    using (oSPW = oSPS.RootWeb)
                    {
                        SPList oList = oSPW.GetList(oSPW.Url + Constants._twitterWebpartList);
                        SPQuery query = new SPQuery();
                        // The user ID is compared as text against the UserId field; only the
                        // first match is returned, and null on no match or any error.
                        query.Query = string.Format("<Where><Eq><FieldRef Name='UserId'/><Value Type='Text'>{0}</Value></Eq></Where>", userId);
                        SPListItemCollection items = oList.GetItems(query);
                        // The returned item belongs to a web disposed by the using block, so only
                        // its loaded field values should be read afterwards.
                        return (items.Count > 0) ? items[0] : null;
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
