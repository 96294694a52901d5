#!/usr/bin/env python3
# Stand-in for MonoGame's effect compiler (mgfxc), which needs Wine and Windows' d3dcompiler and
# cannot run on these machines. It takes a hand-written GLSL pixel shader and writes the .xnb
# that MonoGame 3.8.3 DesktopGL loads as an Effect: one technique, one pass, SpriteBatch's own
# vertex shader. Parameters are declared in the shader by comment lines
#   // parameter <name> <columns> [<array length>]
# and read as ps_uniforms_vec4[i], one register per scalar, vector or array element, in order.
# The sprite texture is sampler ps_s0 (slot 0).
# Usage: mgfx.py <shader.glsl> <output.xnb>
import struct, sys, zlib

READER = 'Microsoft.Xna.Framework.Content.EffectReader, MonoGame.Framework, Version=3.8.3.0, Culture=neutral, PublicKeyToken=null'


def string(s):
    data = s.encode('utf-8')
    return uleb(len(data)) + data


def uleb(n):
    out = b''
    while True:
        byte = n & 0x7f
        n >>= 7
        if n:
            out += bytes([byte | 0x80])
        else:
            return out + bytes([byte])


def parameter(cls, typ, name, rows, columns, elements=0):
    rec = bytes([cls, typ]) + string(name) + string('') + struct.pack('<i', 0) + bytes([rows, columns])
    if elements:
        rec += struct.pack('<i', elements)
        rec += b''.join(parameter(cls, typ, '', rows, columns) for _ in range(elements))
        return rec + struct.pack('<i', 0)
    rec += struct.pack('<ii', 0, 0)
    if cls != 3:
        rec += struct.pack('<%df' % (rows * columns), *([0.0] * (rows * columns)))
    return rec


def compile_effect(glsl):
    params = []
    for line in glsl.splitlines():
        words = line.split()
        if words[:2] == ['//', 'parameter']:
            params.append((words[2], int(words[3]), int(words[4]) if len(words) > 4 else 0))
    registers = 0
    cbuffer = b''
    records = b''
    for index, (name, columns, count) in enumerate(params):
        cbuffer += struct.pack('<iH', index, registers * 16)
        registers += max(count, 1)
        records += parameter(0 if columns == 1 else 1, 3, name, 1, columns, count)
    texture = len(params)
    records += parameter(3, 7, 'Texture', 0, 0)
    body = struct.pack('<i', 1) + string('ps_uniforms_vec4') + struct.pack('<hi', registers * 16, len(params)) + cbuffer
    code = glsl.encode('ascii')
    body += struct.pack('<i', 1) + b'\x00' + struct.pack('<i', len(code)) + code
    body += bytes([1, 0, 0, 0, 0]) + string('ps_s0') + bytes([texture])
    body += bytes([1, 0, 0])
    body += struct.pack('<i', len(params) + 1) + records
    body += struct.pack('<i', 1) + string('Technique1') + struct.pack('<ii', 0, 1)
    body += string('Pass1') + struct.pack('<iii', 0, -1, 0) + bytes([0, 0, 0])
    blob = b'MGFX' + bytes([10, 0]) + struct.pack('<I', zlib.crc32(body)) + body + b'MGFX'
    content = uleb(1) + string(READER) + struct.pack('<i', 0) + uleb(0) + uleb(1) + struct.pack('<i', len(blob)) + blob
    return b'XNBd' + bytes([5, 0]) + struct.pack('<I', 10 + len(content)) + content


if __name__ == '__main__':
    with open(sys.argv[1]) as source, open(sys.argv[2], 'wb') as target:
        target.write(compile_effect(source.read()))
