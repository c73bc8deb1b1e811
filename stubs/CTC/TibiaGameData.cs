// Replaces the outside CTC library: reads a Tibia 7.40 Tibia.dat and Tibia.spr.
namespace CTC
{
    public class TibiaGameData
    {
        private const int EffectSpeedMs = 100;
        private const int ObjectSpeedMs = 500;

        private readonly GameImage[] _images;
        private readonly ItemType[] _items;
        private readonly GameSprite[] _creatures;
        private readonly GameSprite[] _effects;
        private readonly GameSprite[] _missiles;

        public TibiaGameData(Stream dat, Stream spr)
        {
            var sprData = new byte[spr.Length];
            spr.ReadExactly(sprData);
            spr.Dispose();
            int spriteCount = BitConverter.ToUInt16(sprData, 4);
            _images = new GameImage[spriteCount + 1];
            _images[0] = new GameImage(0, sprData, 0);
            for (int i = 1; i <= spriteCount; i++)
                _images[i] = new GameImage(i, sprData, (int)BitConverter.ToUInt32(sprData, 6 + (i - 1) * 4));

            using var reader = new BinaryReader(dat);
            reader.ReadUInt32();
            _items = new ItemType[reader.ReadUInt16() + 1];
            _creatures = new GameSprite[reader.ReadUInt16() + 1];
            _effects = new GameSprite[reader.ReadUInt16() + 1];
            _missiles = new GameSprite[reader.ReadUInt16() + 1];

            for (int id = 100; id < _items.Length; id++)
            {
                var type = ReadFlags(reader);
                type.ID = (ushort)id;
                type.Sprite = ReadSprite(reader, ObjectSpeedMs, type.IsStackable, false);
                _items[id] = type;
            }
            for (int id = 1; id < _creatures.Length; id++)
            {
                ReadFlags(reader);
                _creatures[id] = ReadSprite(reader, ObjectSpeedMs, false, false);
            }
            for (int id = 1; id < _effects.Length; id++)
            {
                ReadFlags(reader);
                _effects[id] = ReadSprite(reader, EffectSpeedMs, false, false);
            }
            for (int id = 1; id < _missiles.Length; id++)
            {
                ReadFlags(reader);
                _missiles[id] = ReadSprite(reader, EffectSpeedMs, false, true);
            }
        }

        public ItemType GetItemType(int id) => Get(_items, id);

        public GameSprite GetItemSprite(int id) => GetItemType(id)?.Sprite;

        public GameSprite GetCreatureSprite(int id) => Get(_creatures, id);

        public GameSprite GetEffectSprite(int id) => Get(_effects, id);

        public GameSprite GetDistanceEffectSprite(int id) => Get(_missiles, id);

        public GameImage GetImage(int id) => Get(_images, id);

        private static T Get<T>(T[] list, int id) where T : class
        {
            return id >= 0 && id < list.Length ? list[id] : null;
        }

        // The 7.40 flag numbering (it has no ground-border flag, so container is 0x03); 0xFF ends the list.
        private static ItemType ReadFlags(BinaryReader reader)
        {
            var type = new ItemType();
            for (byte flag = reader.ReadByte(); flag != 0xFF; flag = reader.ReadByte())
            {
                switch (flag)
                {
                    case 0x00: type.IsGround = true; reader.ReadUInt16(); break;
                    case 0x01: type.AlwaysOnBottom = 1; type.AlwaysOnTop = 2; break;
                    case 0x02: type.AlwaysOnTop = 3; break;
                    case 0x03: type.IsContainer = true; break;
                    case 0x04: type.IsStackable = true; break;
                    case 0x05: type.IsUseableWith = true; break;
                    case 0x06: type.ForceUse = true; break;
                    case 0x07:
                    case 0x08: type.Usable = true; reader.ReadUInt16(); break;
                    case 0x09: type.IsFluidContainer = true; break;
                    case 0x0A: type.IsSplash = true; break;
                    case 0x0B: type.IsSolid = true; break;
                    case 0x0C: type.Immoveable = true; break;
                    case 0x0D: type.BlockProjectiles = true; break;
                    case 0x0E: type.NotPathable = true; break;
                    case 0x0F: type.CanPickup = true; break;
                    case 0x10: type.LightLevel = reader.ReadUInt16(); type.LightColor = reader.ReadUInt16(); break;
                    case 0x11: type.CanSeeThrough = true; break;
                    case 0x12: type.FullGround = true; break;
                    case 0x13: type.HasElevation = true; reader.ReadUInt16(); break;
                    case 0x14: type.HasHeight = true; break;
                    case 0x16: type.MinimapColor = reader.ReadUInt16(); break;
                }
            }
            return type;
        }

        private GameSprite ReadSprite(BinaryReader reader, int speedMs, bool isStackable, bool isMissile)
        {
            int width = reader.ReadByte();
            int height = reader.ReadByte();
            if (width > 1 || height > 1)
                reader.ReadByte();
            int blendFrames = reader.ReadByte();
            int patternX = reader.ReadByte();
            int patternY = reader.ReadByte();
            int animationLength = reader.ReadByte();

            int count = width * height * blendFrames * patternX * patternY * animationLength;
            var images = new List<GameImage>(count);
            for (int i = 0; i < count; i++)
                images.Add(GetImage(reader.ReadUInt16()));
            return new GameSprite(width, height, blendFrames, patternX, patternY, animationLength,
                speedMs, isStackable, isMissile, images);
        }
    }
}
