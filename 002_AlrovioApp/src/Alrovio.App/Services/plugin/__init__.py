# Stand-in for the real add-on: it enables in Blender and keeps where the recomp is
# (from the kit.json the tool writes beside it, or as picked in the add-on's preferences).
import json
import os

import bpy


def _kit_folder():
    kit = os.path.join(os.path.dirname(__file__), "kit.json")
    try:
        with open(kit, encoding="utf-8") as f:
            return json.load(f).get("recomp", "")
    except (OSError, ValueError):
        return ""


class DjvRecompiledPreferences(bpy.types.AddonPreferences):
    bl_idname = __package__

    recomp: bpy.props.StringProperty(name="Recomp folder", subtype="DIR_PATH", default=_kit_folder())

    def draw(self, context):
        self.layout.prop(self, "recomp")
        if not self.recomp:
            self.layout.label(text="Pick the folder Def Jam Vendetta Recompiled is in.")


def register():
    bpy.utils.register_class(DjvRecompiledPreferences)


def unregister():
    bpy.utils.unregister_class(DjvRecompiledPreferences)
