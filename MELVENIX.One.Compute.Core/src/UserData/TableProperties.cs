/*
 * Options for creating or updating a table. TableName is required under data annotations, and Days
 * is 7 unless set.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace MELVENIX.One.Compute.Core.UserData;

public class TableProperties
{
    public TableProperties()
    {
    }

    public TableProperties(string tableName)
    {
        TableName = tableName;
    }

    /// <summary>
    /// This is the only constructor that turns UpdateExisting on; the others leave it false.
    /// </summary>
    public TableProperties(string tableName, bool readOnly, int days, bool deleteWhenExpired)
    {
        TableName = tableName;
        ReadOnly = readOnly;
        Days = days;
        DeleteWhenExpired = deleteWhenExpired;
        UpdateExisting = true;
    }

	[Required]
    [DataType(DataType.Text)]
    public string TableName { get; set; }

    public int Days { get; set; } = 7;

    public bool ReadOnly { get; set; }

    public bool DeleteWhenExpired { get; set; }
    
    /// <summary>
    /// JsonProperty lets Json.NET write this private setter when deserializing.
    /// </summary>
    [JsonProperty]
    public bool UpdateExisting { get; private set; }
}
