/*
 * Model for clearing app data: an array of PackageEntry items, each giving a package name and a
 * PlayStore flag.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Models;

using System;

[Serializable]
public class ClearAppsDataAndroidModel : AndroidModel
{
    public PackageEntry[] Packages { get; set; }
}

public class PackageEntry
{
    public bool PlayStore { get; set; }
    public string Name { get; set; }
}
