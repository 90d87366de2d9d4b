/*
 * Stores and loads the ASP.NET Core DataProtection key ring as rows of the mnt_dataprotection_key
 * table, one XML element per row, opening a fresh connection from MetadataDatabase for each call.
 */
using System.Xml.Linq;
using Dapper;
using Microsoft.AspNetCore.DataProtection.Repositories;

namespace Mantenedores.Metadata;

/// <summary>Persists the ASP.NET DataProtection key ring in the metadata database.</summary>
public sealed class DatabaseXmlRepository(MetadataDatabase db) : IXmlRepository
{
    public IReadOnlyCollection<XElement> GetAllElements()
    {
        using var connection = db.CreateConnection();
        connection.Open();
        return connection.Query<string>("SELECT xml FROM mnt_dataprotection_key")
            .Select(XElement.Parse)
            .ToList();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        using var connection = db.CreateConnection();
        connection.Open();
        connection.Execute(
            "INSERT INTO mnt_dataprotection_key (friendly_name, xml) VALUES (@name, @xml)",
            new
            {
                name = string.IsNullOrEmpty(friendlyName) ? Guid.NewGuid().ToString() : friendlyName,
                xml = element.ToString(SaveOptions.DisableFormatting)
            });
    }
}
