/*
 * Describes an existing table by name and expiry date, and whether it is deleted once expired. All
 * three values come from the constructor and stay settable.
 */
namespace MELVENIX.One.Compute.Core.UserData;

public class TableInfo
{
    public TableInfo(string tableName, bool deleteWhenExpired, DateTime expiryDate)
    {
        TableName = tableName;
        DeleteWhenExpired = deleteWhenExpired;
        ExpiryDate = expiryDate;
    }

    public string TableName { get; set; }

    public bool DeleteWhenExpired { get; set; }

    public DateTime ExpiryDate { get; set; }
}
