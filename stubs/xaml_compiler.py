#!/usr/bin/env python3
"""Stand-in for the Windows-only WinUI XAML compiler (XamlCompiler.exe), used off Windows only.

The Windows App SDK's build runs it as `xaml_compiler.py input.json output.json`. On pass 1 it
writes, for each XAML file with an x:Class, a partial class with one internal field per x:Name
and an empty InitializeComponent (plus Main for the Application), and copies every XAML file to
the output folder. That lets `dotnet build` compile the app's C# here; the result is not meant to
run. Pass 2 (XBF, type info) writes nothing.
"""
import json
import os
import shutil
import sys
import xml.etree.ElementTree as ET

XAML_NS = "http://schemas.microsoft.com/winfx/2006/xaml"
PRESENTATION_NS = "http://schemas.microsoft.com/winfx/2006/xaml/presentation"


def type_of(tag):
    namespace, _, name = tag[1:].partition("}")
    if namespace.startswith("using:"):
        return f"global::{namespace[len('using:'):]}.{name}"
    if namespace != PRESENTATION_NS:
        raise ValueError(f"unknown XAML namespace {namespace}")
    if name in ("Rectangle", "Ellipse"):
        return f"global::Microsoft.UI.Xaml.Shapes.{name}"
    if name.endswith("Brush"):
        return f"global::Microsoft.UI.Xaml.Media.{name}"
    return f"global::Microsoft.UI.Xaml.Controls.{name}"


def generate(path, is_application):
    root = ET.parse(path).getroot()
    class_name = root.get(f"{{{XAML_NS}}}Class")
    if not class_name:
        return None
    namespace, _, name = class_name.rpartition(".")
    fields = [f"    internal {type_of(e.tag)} {e.get(f'{{{XAML_NS}}}Name')};"
              for e in root.iter() if e is not root and e.get(f"{{{XAML_NS}}}Name")]
    lines = ["#nullable disable", "#pragma warning disable CS0649", f"namespace {namespace};", "", f"partial class {name}", "{", *fields,
             "", "    public void InitializeComponent() { }"]
    if is_application:
        lines += ["", "    [global::System.STAThread]", "    static void Main(string[] args) =>",
                  f"        global::Microsoft.UI.Xaml.Application.Start(_ => new {name}());"]
    return "\n".join(lines + ["}", ""])


def main(input_path, output_path):
    with open(input_path, encoding="utf-8-sig") as f:
        request = json.load(f)
    code_files, xaml_files = [], []
    if request.get("IsPass1"):
        out_dir = request["OutputPath"]
        items = [(item, True) for item in request.get("XamlApplications") or []]
        items += [(item, False) for item in request.get("XamlPages") or []]
        for item, is_application in items:
            copy = os.path.abspath(os.path.join(out_dir, item["ItemSpec"]))
            os.makedirs(os.path.dirname(copy), exist_ok=True)
            shutil.copyfile(item["FullPath"], copy)
            xaml_files.append(copy)
            code = generate(item["FullPath"], is_application)
            if code is not None:
                code_file = os.path.splitext(copy)[0] + ".g.cs"
                with open(code_file, "w", encoding="utf-8") as f:
                    f.write(code)
                code_files.append(code_file)
    result = {"GeneratedCodeFiles": code_files, "GeneratedXamlFiles": xaml_files, "GeneratedXbfFiles": [],
              "GeneratedXamlPagesFiles": [], "MSBuildLogEntries": []}
    with open(output_path, "w", encoding="utf-8") as f:
        json.dump(result, f)


if __name__ == "__main__":
    main(sys.argv[1], sys.argv[2])
