#!/usr/bin/env python3
"""Test stand-in for dump_item_names.py, the script NameCatalog.BuildAsync downloads through
Toolchain.GetLunarScript and runs as: python -X utf8 dump_item_names.py --input MASTER --output JSON.
The real script reads the item tables out of the game's encrypted master data. This one reads a
master file that the test writes as plain JSON, one list of rows per table:
  {"material": [[id, name], ...], "consumable": [...], "important": [...], "character": [...],
   "weapon": [[id, name, [skill slots], [ability slots]], ...],
   "costume": [[id, name, character id], ...], "parts": [[id, name, main status id, group id], ...]}
and writes the catalog in the form NameCatalog.cs describes."""
import argparse
import json

parser = argparse.ArgumentParser()
parser.add_argument("--input", required=True)
parser.add_argument("--output", required=True)
args = parser.parse_args()
with open(args.input, encoding="utf-8") as f:
    master = json.load(f)

def column(table, index):
    return {str(row[0]): row[index] for row in master.get(table, [])}

KINDS = ("material", "consumable", "important", "character", "weapon", "costume", "parts")
catalog = {kind: column(kind, 1) for kind in KINDS}
catalog.update(costumeCharacter=column("costume", 2), weaponSkillSlots=column("weapon", 2),
               weaponAbilitySlots=column("weapon", 3), partsMain=column("parts", 2), partsGroup=column("parts", 3))
with open(args.output, "w", encoding="utf-8") as f:
    json.dump(catalog, f, ensure_ascii=False)
print(f"item names: {sum(len(catalog[kind]) for kind in KINDS)}")
