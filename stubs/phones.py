"""Shared by the stand-ins in this folder: the file of simulated phones, keyed by UDID.
Its path is CARRIERSIM_PHONES when set, else phones.json beside this file."""
import json
import os

HERE = os.path.dirname(os.path.abspath(__file__))
PATH = os.environ.get("CARRIERSIM_PHONES") or os.path.join(HERE, "phones.json")


def load():
    with open(PATH, encoding="utf-8") as f:
        return json.load(f)


def save(phones):
    # Written whole and then moved over the old file, so a reader never sees half of it.
    temp = PATH + ".tmp"
    with open(temp, "w", encoding="utf-8") as f:
        json.dump(phones, f, ensure_ascii=False, indent=2)
    os.replace(temp, PATH)


def version(ios):
    """(major, minor) of an iOS version text, compared as numbers."""
    parts = (ios.split(".") + ["0"])[:2]
    return tuple(int(p) if p.isdigit() else 0 for p in parts)
