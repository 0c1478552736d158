using Oblera.Format.ObjectModel;

namespace Oblera.Format
{
    public enum AssetType
    {
        BinaryStream,
        Texture,
    }

    /// <summary>
    /// Describes a binary asset (a texture, a rendered image ...) by its name and type. The buffer
    /// name "{AssetType}/{Name}" names its bytes in DocumentBuilder.Assets and in the file.
    /// </summary>
    public class AssetInfo
    {
        public string Name { get; }
        public AssetType AssetType { get; }
        public string BufferName => $"{AssetType}/{Name}";

        public AssetInfo(string name, AssetType assetType)
        {
            Name = name;
            AssetType = assetType;
        }
    }

    public static class AssetInfoExtensions
    {
        public static Asset ToAssetEntity(this AssetInfo assetInfo)
            => new Asset { BufferName = assetInfo.BufferName };
    }
}
