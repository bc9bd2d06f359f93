#!/usr/bin/env python3
"""Copies the WPF reference assemblies of the .NET Framework 4.8 targeting package beside a program that Mono runs.

Mono has no WPF, and it cannot load a class with a field of a WPF type (the add-in has such fields), nor will it load a
reference assembly. The copies keep Microsoft's metadata as it is, but for the marker's type name, so that Mono loads them
and the WPF types resolve; their methods have no bodies, so WPF itself still does not run.
Usage: wpf_reference_types.py <reference assembly folder> <output folder>
"""
import os, sys

source, target = sys.argv[1], sys.argv[2]
for name in ("PresentationCore", "PresentationFramework", "WindowsBase", "System.Xaml"):
    with open(os.path.join(source, name + ".dll"), "rb") as f:
        data = f.read()
    data = data.replace(b"ReferenceAssemblyAttribute\0", b"ReferenceAssemblyAttributX\0")
    with open(os.path.join(target, name + ".dll"), "wb") as f:
        f.write(data)
