#!/usr/bin/env python3
# Stand-in data: writes the placeholder TheGame/Data/Tibia.dat and Tibia.spr (Tibia 7.40 format) that the
# CTC replacement reads (run: python3 stubs/CTC/make_data.py). Blank art: flat one-colour squares.
# The stand-in server uses exactly these ids.
# Items (the dat holds 100..2398; an id not listed is a blank object with no flags):
#   101 grass, 102 dirt, 103 stone floor   ground (speed 150)
#   104 water                              ground, blocking, blocks paths
#   1100 stone wall                        wall: on bottom, blocking, immovable, blocks missiles and paths
#   1423 campfire                          light 7 (colour 206), blocking, immovable; decays to 1424
#   1424 embers                            light 3 (colour 206), immovable; decays to nothing
#   1740 chest                             container, blocking, immovable
#   2000 dead rat                          corpse: container; decays to 2001
#   2003 dead human                        corpse: container; decays to 2002
#   2001 rotting rat                       container; decays to 2002
#   2002 remains                           decays to nothing
#   2006 vial                              fluid container, use-with, pickupable
#   2050 torch                             light 6 (colour 206), pickupable
#   2193 gold coin                         stackable, pickupable
#   2268 rune                              use-with, pickupable
#   2362 ham                               stackable, force-use (eaten on use), pickupable
#   2376 sword, 2386 axe, 2398 mace        weapons, pickupable
#   2382 backpack                          container, pickupable
#   2389 spear                             weapon, stackable, pickupable
# Stackables have 8 piles (4x2 pattern), squares growing with the count.
# The dat has no decay data: the server sends DecayTo/DecayDurationMs for the chains above.
# Creature looktypes (1..130): 5 orc, 21 rat, 27 wolf, 35 demon (red shades); 128 citizen, 129 hunter,
#   130 mage (blue shades) for players and NPCs; 4 direction patterns each. Other looktypes are blank.
# Effects 1..50: 1x1, 3 frames, five bright colours in turn. Missiles 1..10: 1x1, 3x3 direction pattern.
import os
import struct

OUT = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', '..', 'TheGame', 'Data')

sprites = []
sprite_ids = {}


def sprite(rgb, size):
    # A size x size square of one colour, centred on a transparent 32x32 sprite.
    if (rgb, size) not in sprite_ids:
        margin = (32 - size) // 2
        body = b''
        for row in range(size):
            skip = margin * 33 if row == 0 else 32 - size
            body += struct.pack('<HH', skip, size) + bytes(rgb) * size
        sprites.append(b'\xff\x00\xff' + struct.pack('<H', len(body)) + body)
        sprite_ids[(rgb, size)] = len(sprites)
    return sprite_ids[(rgb, size)]


def thing(flags=b'', ids=(0,), pattern_x=1, pattern_y=1, frames=1):
    return flags + b'\xff' + bytes([1, 1, 1, pattern_x, pattern_y, frames]) + struct.pack('<%dH' % len(ids), *ids)


def u16(*values):
    return struct.pack('<%dH' % len(values), *values)


# 7.40 flags: no ground-border flag, so container is 0x03 and light 0x10. Stackables list STACKABLE first.
GROUND, BOTTOM, CONTAINER, STACKABLE = b'\x00' + u16(150), b'\x01', b'\x03', b'\x04'
USE_WITH, FORCE_USE, FLUID, BLOCKING = b'\x05', b'\x06', b'\x09', b'\x0b'
IMMOVABLE, BLOCKS_MISSILE, BLOCKS_PATH, PICKUP = b'\x0c', b'\x0d', b'\x0e', b'\x0f'


def light(level):
    return b'\x10' + u16(level, 206)


def minimap(index):
    return b'\x16' + u16(index)


BROWN, YELLOW, STEEL = (139, 90, 43), (230, 200, 40), (190, 190, 205)
ITEMS = {
    101: (GROUND + minimap(24), (60, 160, 60), 32),
    102: (GROUND + minimap(121), (120, 130, 60), 32),
    103: (GROUND + minimap(129), (120, 145, 120), 32),
    104: (GROUND + BLOCKING + BLOCKS_PATH + minimap(40), (40, 70, 200), 32),
    1100: (BOTTOM + BLOCKING + IMMOVABLE + BLOCKS_MISSILE + BLOCKS_PATH + minimap(86), (128, 128, 128), 32),
    1423: (BLOCKING + IMMOVABLE + light(7) + minimap(192), (255, 120, 0), 24),
    1424: (IMMOVABLE + light(3), (150, 60, 20), 16),
    1740: (CONTAINER + BLOCKING + IMMOVABLE, (110, 70, 30), 24),
    2000: (CONTAINER, (120, 40, 30), 20),
    2001: (CONTAINER, (90, 50, 40), 18),
    2002: (b'', (80, 70, 60), 12),
    2003: (CONTAINER, (150, 50, 40), 24),
    2006: (FLUID + USE_WITH + PICKUP, (150, 200, 255), 12),
    2050: (PICKUP + light(6), (255, 180, 0), 12),
    2193: (STACKABLE + PICKUP, YELLOW, 14),
    2268: (USE_WITH + PICKUP, (240, 240, 240), 14),
    2362: (STACKABLE + FORCE_USE + PICKUP, (230, 130, 140), 16),
    2376: (PICKUP, STEEL, 20),
    2382: (CONTAINER + PICKUP, BROWN, 20),
    2386: (PICKUP, STEEL, 18),
    2389: (STACKABLE + PICKUP, (160, 120, 70), 22),
    2398: (PICKUP, STEEL, 16),
}
CREATURES = {5: (200, 90, 40), 21: (150, 60, 50), 27: (120, 20, 20), 35: (220, 20, 60),
             128: (40, 80, 220), 129: (100, 150, 255), 130: (20, 40, 140)}
BRIGHT = [(255, 60, 60), (255, 255, 80), (80, 255, 255), (255, 80, 255), (255, 255, 255)]

dat = b''
for item_id in range(100, max(ITEMS) + 1):
    flags, rgb, size = ITEMS.get(item_id, (b'', None, 0))
    if rgb is None:
        dat += thing()
    elif flags.startswith(STACKABLE):
        dat += thing(flags, [sprite(rgb, size - 7 + pile) for pile in range(8)], 4, 2)
    else:
        dat += thing(flags, [sprite(rgb, size)])
for looktype in range(1, max(CREATURES) + 1):
    dat += thing(ids=[sprite(CREATURES[looktype], 22)] * 4, pattern_x=4) if looktype in CREATURES else thing()
for effect in range(1, 51):
    dat += thing(ids=[sprite(BRIGHT[(effect - 1) % 5], 24)] * 3, frames=3)
for missile in range(1, 11):
    dat += thing(ids=[sprite(BRIGHT[(missile - 1) % 5], 8)] * 9, pattern_x=3, pattern_y=3)

os.makedirs(OUT, exist_ok=True)
with open(os.path.join(OUT, 'Tibia.dat'), 'wb') as f:
    f.write(struct.pack('<I4H', 0x740, max(ITEMS), max(CREATURES), 50, 10) + dat)

offset = 6 + 4 * len(sprites)
table = b''
for body in sprites:
    table += struct.pack('<I', offset)
    offset += len(body)
with open(os.path.join(OUT, 'Tibia.spr'), 'wb') as f:
    f.write(struct.pack('<IH', 0x740, len(sprites)) + table + b''.join(sprites))
print('%d items, %d creatures, 50 effects, 10 missiles, %d sprites' % (max(ITEMS) - 99, max(CREATURES), len(sprites)))
