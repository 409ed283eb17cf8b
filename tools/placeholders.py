#!/usr/bin/env python3
"""Writes the placeholder data files embedded from src/Recursos.

The games' own tables, meshes and images can't be had, so each file is made here in its
plainest working form: small, valid for the code that reads it, and laid out on one simple
placeholder layout shared by every file:

FM layout (1024 x 1024; the FM26 and FM27 placeholders share it, so the FM26 -> FM27 table is
the identity on its parts). Parts as Fm27 numbers them:
  1 sleeves   x 16..345 and 679..1008, y 0..330
  2 torso     x 350..675, y 340..840 (holds (512, 800), from where Fm27 floods the torso)
  7 collar    ring of radius 30..44 round (514.5, 596.5); inside it part 0 (the collar interior)
  4 socks     x 4..236 and 790..1022, y 454..685
  3 shorts    x 0..350 and 673..1023, y 850..1023
  5, 6        6 x 6 blocks at (150, 332) and (150, 843); some sleeve and torso pixels are
              flagged 128 (to complete)
The FM27 table alone adds two part-2 side panels, x 237..280 and 743..786, y 411..721, read
from the same FM26 points (background in the FM26 placeholder): Fm27's short cuff band rewrites
part-2 pixels only in x 236..276 and 749..788, rows 409..723.
PES layout (2048 x 2048): each FM part is the PES rectangle given in MALHA, about 2x the FM
size; the collar band that GolaModelo writes is x 672..1376, y 1877..1959.

Run from the project root: python3 tools/placeholders.py
"""
import gzip, json, math, os, struct, zlib

RECURSOS = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'src', 'Recursos')
N = 1024
ANEL = (514.5, 596.5, 30, 44)  # collar ring centre and inner and outer radius


def gravar(nome, dados):
    caminho = os.path.join(RECURSOS, nome)
    os.makedirs(os.path.dirname(caminho), exist_ok=True)
    with open(caminho, 'wb') as f:
        f.write(dados)


def gz(nome, dados):
    gravar(nome, gzip.compress(dados, mtime=0))


def png(nome, w, h, linhas, bits=8, cor=6):
    """linhas: w*h pixels as bytes rows already packed (RGBA8 for cor 6, RGB16 big-endian for cor 2)."""
    def bloco(tipo, d):
        return struct.pack('>I', len(d)) + tipo + d + struct.pack('>I', zlib.crc32(tipo + d))
    bruto = b''.join(b'\0' + l for l in linhas)
    gravar(nome, b'\x89PNG\r\n\x1a\n' + bloco(b'IHDR', struct.pack('>IIBBBBB', w, h, bits, cor, 0, 0, 0))
           + bloco(b'IDAT', zlib.compress(bruto, 9)) + bloco(b'IEND', b''))


def parte_fm(x, y):
    """Part of FM layout pixel (x, y), flag 128 included."""
    cx, cy, r0, r1 = ANEL
    r = math.hypot(x - cx, y - cy)
    if r < r0:
        return 0
    if r < r1:
        return 7
    if 150 <= x < 156 and 332 <= y < 338:
        return 5
    if 150 <= x < 156 and 843 <= y < 849:
        return 6
    if 350 <= x <= 675 and 340 <= y <= 840:
        return 2 | (128 if 400 <= x < 410 and 700 <= y < 710 else 0)
    if (16 <= x <= 345 or 679 <= x <= 1008) and y <= 330:
        return 1 | (128 if 100 <= x < 105 and 100 <= y < 105 else 0)
    if (4 <= x <= 236 or 790 <= x <= 1022) and 454 <= y <= 685:
        return 4
    if (x <= 350 or x >= 673) and y >= 850:
        return 3
    return 0


# PES -> FM mesh: name, FM26 target rectangle (x0, y0, x1, y1) and PES source rectangle.
# sleeve_left is a 3 x 3 grid whose middle source point is pushed off the plain grid, so
# Catmull-Rom sampling differs from the triangles' own.
MALHA = [
    ('torso_front_back_shoulders', (350, 340, 676, 841), (700, 100, 1352, 1102)),
    ('sleeve_left', (16, 0, 346, 331), (40, 100, 700, 762)),
    ('sleeve_right', (679, 0, 1009, 331), (1380, 100, 2040, 762)),
    ('shorts_atlas_left', (0, 850, 351, 1024), (40, 1150, 742, 1498)),
    ('shorts_atlas_right', (673, 850, 1024, 1024), (1306, 1150, 2008, 1498)),
    ('sock_atlas_left', (4, 454, 237, 686), (4, 1560, 382, 2024)),
    ('sock_atlas_right', (790, 454, 1023, 686), (1664, 1560, 2043, 2024)),
]


def malha():
    regioes = []
    for ordem, (nome, alvo, fonte) in enumerate(MALHA):
        grade = nome == 'sleeve_left'
        n = 3 if grade else 2
        def pontos(r, torto):
            return [[r[0] + (r[2] - r[0]) * i / (n - 1) + (40 if torto and i == j == 1 else 0),
                     r[1] + (r[3] - r[1]) * j / (n - 1) + (30 if torto and i == j == 1 else 0)]
                    for j in range(n) for i in range(n)]
        tri = []
        for j in range(n - 1):
            for i in range(n - 1):
                a = j * n + i
                tri += [[a, a + 1, a + n], [a + 1, a + n + 1, a + n]]
        reg = {'name': nome, 'z_order': ordem, 'source_points': pontos(fonte, grade),
               'target_points': pontos(alvo, False), 'triangles': tri}
        if grade:
            reg.update(interpolation='catmull_rom', grid_columns=n)
        regioes.append(reg)
    doc = {'source_size': [2048, 2048], 'target_size': [1024, 1024], 'background_sample': [1024, 2030],
           'regions': regioes}
    gravar('malha_pes_fm26.json', json.dumps(doc, separators=(',', ':')).encode())


def tabela_fm27():
    """fm26_fm27_tabela.gz: 'FM2627', two ushorts N, N*N (x, y) sixteenths, N*N part bytes."""
    q, p = bytearray(), bytearray()
    for y in range(N):
        for x in range(N):
            parte = parte_fm(x, y) or (2 if 411 <= y <= 721 and (237 <= x <= 280 or 743 <= x <= 786) else 0)
            p.append(parte)
            q += struct.pack('<HH', 16 * x, 16 * y) if parte else b'\xff\xff\xff\xff'
    gz('fm26_fm27_tabela.gz', b'FM2627' + struct.pack('<HH', N, N) + bytes(q) + bytes(p))


def mapa(nome, x0, y0, w, h, ponto):
    """A map in Fm27.LerMapa's format; ponto(x, y) gives the source point in 1024 units or None."""
    q = bytearray()
    for y in range(y0, y0 + h):
        for x in range(x0, x0 + w):
            f = ponto(x, y)
            q += struct.pack('<HH', round(f[0] * 16), round(f[1] * 16)) if f else b'\xff\xff\xff\xff'
    gz(nome, struct.pack('<HHHH', x0, y0, w, h) + bytes(q))


def tabelas_fm27():
    """The other files Fm27 reads: collar and side maps, PES edge bleed, torso edges, cuff lining."""
    cx, cy, r0, r1 = ANEL
    for e in (1, 2):
        def gola(x, y):
            # The ring reads the PES collar band as the collar lattice does (gerar_golas): the
            # angle folded at the front and back, the radius from the band top down.
            u, v = (x + .5) / e - .5, (y + .5) / e - .5
            r = math.hypot(u - cx, v - cy)
            if not r0 <= r < r1:
                return None
            fi = (math.degrees(math.atan2(v - cy, u - cx)) - 90) % 360
            return (672 + 703 * min(fi, 360 - fi) / 180) / 2, (1877 + 81 * (r - r0) / (r1 - r0)) / 2
        mapa(f'gola_pes_001_fm27_{e}x.gz', 470 * e, 552 * e, 90 * e, 90 * e, gola)
        # Side surface on the torso's left edge: from FM26, the point 2 px further in; from PES,
        # the torso point of the mesh (PES coordinates halved).
        mapa(f'curta_fm26_{e}x.gz', 352 * e, 360 * e, 20 * e, 460 * e,
             lambda x, y: ((x + .5) / e - .5 + 2, (y + .5) / e - .5))
        mapa(f'curta_pes_{e}x.gz', 352 * e, 360 * e, 20 * e, 460 * e,
             lambda x, y: ((x + .5) / e - .5, (y + .5) / e - .5 - 290))
    # PES pixels just outside the torso take the pixel just inside it.
    sangria = b''.join(struct.pack('<HHHH', x, y, ox, y) for y in range(120, 1100, 40)
                       for x, ox in ((698, 702), (1354, 1350)))
    gz('sangria_pes_fm27.gz', sangria)
    # Torso edges at 2048 scale: left and right edge per row, upper and lower band per column.
    bordas = [700] * 2048 + [1351] * 2048 + [680] * 2048 + [1681] * 2048
    gz('bordas_tronco_pes_fm27.gz', struct.pack('<8192H', *bordas))
    # Cuff lining: scale, output x and y, source x and y in sixteenths, weight.
    forro = b''.join(struct.pack('<BHHHHB', e, x * e, 326 * e, x * 16, 300 * 16, 128)
                     for e in (1, 2) for x in range(20, 60, 4))
    gz('forro_punhos_fm27.gz', forro)


# === Conversor (collar models and signature strips) ===
GRADE_GOLA = (440, 520, 150, 150, 2)  # lattice X0, Y0, W, H, Ss in GolaModelo's source space


def gerar_golas():
    """golas/golas.txt and two collar lattices: 001.png a round collar on the placeholder ring,
    002.png a V-neck whose opening dips 14 pixels deeper towards the front.

    Each lattice cell is taken back through GolaModelo's affine step to the kit; between the
    opening's radius d and d + 14 at the cell's angle it is collar surface (class 65535) pointing
    into the PES collar band, the angle folded at the front and back so the band never wraps, the
    radius from the band top down. Inside the opening it is class 35000 (the inside colour);
    elsewhere nothing. The index puts models 1 and 3 on 001, 2, 4 and the polo model 5 on 002."""
    x0, y0, w, h, ss = GRADE_GOLA
    cx, cy, r0, r1 = ANEL
    sx, sy = (560.7 - 468.0) / (555.0 - 474.0), (642.0 - 552.7) / (635.0 - 558.0)
    for arquivo, v in (('001', 0), ('002', 14)):
        linhas = []
        for iy in range(h * ss):
            linha = bytearray()
            for ix in range(w * ss):
                kx = 474.0 + (x0 + (ix + .5) / ss - 468.0) / sx
                ky = 558.0 + (y0 + (iy + .5) / ss - 552.7) / sy
                r = math.hypot(kx - cx, ky - cy)
                fi = (math.degrees(math.atan2(ky - cy, kx - cx)) - 90) % 360
                fi = min(fi, 360 - fi)  # 0 at the front (down the kit), 180 at the back
                d = r0 + v * max(0.0, 1 - fi / 35)
                if r < d:
                    cel = (0, 0, 35000)
                elif r < d + r1 - r0:
                    u = 672 + 703 * fi / 180
                    t = 1877 + 81 * (r - d) / (r1 - r0)
                    cel = (round(u * 16), round(t * 16), 65535)
                else:
                    cel = (0, 0, 0)
                linha += struct.pack('>3H', *cel)
            linhas.append(bytes(linha))
        png(f'golas/{arquivo}.png', w * ss, h * ss, linhas, bits=16, cor=2)
    gravar('golas/golas.txt', ('grade=%d,%d,%d,%d,%d\n1=1\n2=2\n3=1\n4=2\n5=2\n' % GRADE_GOLA).encode())


def gerar_faixas():
    """Blank (fully transparent) signature strips: default, its preview, the old one, and the
    native FM27 strips at 1x and 2x."""
    for nome, w, h in (('assinatura-280x56.png', 280, 56), ('assinatura-previa-200x40.png', 200, 40),
                       ('assinatura-antiga-280x56.png', 280, 56), ('assinatura-234x47.png', 234, 47),
                       ('assinatura-468x94.png', 468, 94)):
        png(nome, w, h, [bytes(4 * w)] * h)


# === end Conversor ===


# === FM24 (FM24 layout and its maps) ===
# FM24 layout (1024 x 1024): the FM layout with its torso moved and its socks reshaped.
#   1 sleeves, 3 shorts and the signature area (x 372..652, y 0..130) as in the FM layout
#   2 torso   x 620..945, y 340..840: the FM torso moved 270 px right, collar ring (7, round
#             (784.5, 596.5)) and its interior (0) with it
#   4 socks   strips x 190..389 and 398..597, y 423..691, where Fm27.AmostrarMeiaFm24 reads them
# fm24_fm26.gz and fm26_fm24.gz move the torso and stretch each FM sock onto its strip, the rest
# in place; each leaves a 10 x 10 torso block without a source (a hole to fill). partes_fm24.gz
# and partes_fm26.gz hold the part byte of every pixel of each layout; gola_ and camisa_fm24_fm27
# read the FM27 collar ring and torso from the moved FM24 ones.
DX24 = 270
MEIAS24 = ((4, 237, 190), (790, 1023, 398))  # FM sock columns x0..x1 (end excluded), FM24 strip x0
ASSINATURA = (372, 652, 0, 130)


def parte_fm24(x, y):
    if 620 <= x <= 945 and 340 <= y <= 840:
        return parte_fm(x - DX24, y) & 127
    if 423 <= y <= 691 and any(c <= x < c + 200 for _, _, c in MEIAS24):
        return 4
    return parte_fm(x, y) & 127 if parte_fm(x, y) & 127 in (1, 3) else 0


def na_assinatura(x, y):
    return ASSINATURA[0] <= x < ASSINATURA[1] and ASSINATURA[2] <= y < ASSINATURA[3]


def fm24_de_fm26(x, y):
    """FM24 point read by FM26 pixel (x, y), or None."""
    if 420 <= x < 430 and 450 <= y < 460:
        return None
    if 350 <= x <= 675 and 340 <= y <= 840:
        return x + DX24, y
    parte = parte_fm(x, y) & 127
    for a, b, c in MEIAS24:
        if parte == 4 and a <= x < b:
            return c + (x - a + .5) * 200 / (b - a) - .5, 423 + (y - 454 + .5) * 269 / 232 - .5
    return (x, y) if parte in (1, 3) or na_assinatura(x, y) else None


def fm26_de_fm24(x, y):
    """FM26 point read by FM24 pixel (x, y), or None."""
    if 900 <= x < 910 and 700 <= y < 710:
        return None
    parte = parte_fm24(x, y)
    if 620 <= x <= 945 and 340 <= y <= 840:
        return x - DX24, y
    for a, b, c in MEIAS24:
        if parte == 4 and c <= x < c + 200:
            return a + (x - c + .5) * (b - a) / 200 - .5, 454 + (y - 423 + .5) * 232 / 269 - .5
    return (x, y) if parte in (1, 3) or na_assinatura(x, y) else None


def gerar_fm24():
    mapa('fm24_fm26.gz', 0, 0, N, N, fm24_de_fm26)
    mapa('fm26_fm24.gz', 0, 0, N, N, fm26_de_fm24)
    for nome, parte in (('partes_fm26.gz', lambda x, y: parte_fm(x, y) & 127), ('partes_fm24.gz', parte_fm24)):
        gz(nome, bytes(parte(x, y) for y in range(N) for x in range(N)))
    # FM27 torso and collar ring (parts 2 and 7 of the FM layout) from the moved FM24 ones.
    for nome, peca, (x0, y0, w, h) in (('camisa_fm24_fm27.gz', 2, (350, 340, 326, 501)),
                                       ('gola_fm24_fm27.gz', 7, (470, 552, 90, 90))):
        mapa(nome, x0, y0, w, h, lambda x, y: (x + DX24, y) if parte_fm(x, y) & 127 == peca else None)


# === end FM24 ===


# === FM -> PES ===


# === end FM -> PES ===


# === EA FC 26 (FC layout and its maps) ===
# FC layout. An FC kit folder holds one colour texture per garment, all named alike:
# jersey_<id>_color.png, and beside it shorts_<id>_color.png and socks_<id>_color.png. Fc26 finds
# the two by swapping the jersey's leading garment word: the plainest rule, which keeps the kit's
# id and suffix and names each texture by its garment's plain English word, as the jersey's is.
# In each texture (square, any size, in 1024 units) every MALHA part sits at its FM26 size, packed
# from the top left (FC: each part's texture and top-left corner), so each map is a plain shift:
#   jersey  torso (0, 0) 326 x 501, left sleeve (340, 0) and right sleeve (340, 340) 330 x 331
#   shorts  left leg (0, 0) and right leg (0, 180), 351 x 174
#   socks   left sock (0, 0) and right sock (240, 0), 233 x 232
# Maps: <camisa|calcao|meiao>_fc26_fm26.gz onto the FM26 layout at 1x; camisa_fc26_pes.gz onto the
# PES layout at half scale (MALHA's PES rectangles halved, which is the FM26 size again), which
# Fc26.ParaPes doubles to 2048, each pixel a 2 x 2 block: a full-scale map would be four times the
# size.
FC = {'torso_front_back_shoulders': ('camisa', 0, 0), 'sleeve_left': ('camisa', 340, 0),
      'sleeve_right': ('camisa', 340, 340), 'shorts_atlas_left': ('calcao', 0, 0),
      'shorts_atlas_right': ('calcao', 0, 180), 'sock_atlas_left': ('meiao', 0, 0),
      'sock_atlas_right': ('meiao', 240, 0)}


def gerar_fc26():
    def gerar(nome, textura, pes):
        partes = [([c // 2 for c in fonte] if pes else alvo, FC[n][1:])
                  for n, alvo, fonte in MALHA if FC[n][0] == textura]
        x0, y0 = min(r[0] for r, _ in partes), min(r[1] for r, _ in partes)
        x1, y1 = max(r[2] for r, _ in partes), max(r[3] for r, _ in partes)

        def ponto(x, y):
            for (a, b, c, d), (u, v) in partes:
                if a <= x < c and b <= y < d:
                    return u + x - a, v + y - b
        mapa(nome, x0, y0, x1 - x0, y1 - y0, ponto)
    for textura in ('camisa', 'calcao', 'meiao'):
        gerar(f'{textura}_fc26_fm26.gz', textura, False)
    gerar('camisa_fc26_pes.gz', 'camisa', True)


# === end EA FC 26 ===


# === Clubs sample list ===
def gerar_clubes():
    """clubs-lite.json.gz: a made-up sample of the club list, "clubes" as id -> [name, country
    index, league index]. The same name in two countries, a reserve side (10031) and a women's
    (10021) and an under-20 side (10022) that Clubes keeps out of its index."""
    doc = {
        'paises': ['Portugal', 'Brazil', 'England', 'Spain'],
        'ligas': ['Liga Portugal', 'Serie A', 'Premier League', 'LaLiga', 'Liga 3',
                  'Brasileiro Feminino', 'Brasileiro Sub-20'],
        'clubes': {
            '1001': ['Atlético Central', 0, 0], '1002': ['Atlético Central', 1, 1],
            '1003': ['Porto Azul', 0, 0], '10031': ['Porto Azul II', 0, 4],
            '10021': ['Atlético Central Feminino', 1, 5], '10022': ['Atlético Central U20', 1, 6],
            '1004': ['Vila Serena', 1, 1], '1005': ['Kingsbridge Rovers', 2, 2],
            '1006': ['Real Aurora', 3, 3],
        },
    }
    gz('clubs-lite.json.gz', json.dumps(doc, ensure_ascii=False, separators=(',', ':')).encode())


# === end Clubs ===


# === 3D meshes ===
def gerar_malhas_3d():
    """The OBJ pieces Visualizador3D loads: flat panels where each piece of a kit stands (Y up:
    shirt above shorts above socks), each a front quad with normals and a back of two triangles
    without them, UVs on the layout rectangle of the piece's texture (FM: MALHA's targets; PES:
    MALHA's sources and the collar band; FM24: its own torso and sock strips)."""
    fm = {n: (a, 1024) for n, a, _ in MALHA}
    pes = {n: (f, 2048) for n, _, f in MALHA}
    tronco = (-.3, .15, .3, .95, .12)
    mangas = ((-.55, .6, -.3, .95, .08), (.3, .6, .55, .95, .08))
    calcao = ((-.3, -.35, 0, .15, .1), (0, -.35, .3, .15, .1))
    meias = ((-.25, -1, -.07, -.45, .05), (.07, -1, .25, -.45, .05))

    def pecas(t):
        return {'shirt': [(tronco, t['torso_front_back_shoulders']), (mangas[0], t['sleeve_left']),
                          (mangas[1], t['sleeve_right'])],
                'shorts': [(calcao[0], t['shorts_atlas_left']), (calcao[1], t['shorts_atlas_right'])],
                'socks': [(meias[0], t['sock_atlas_left']), (meias[1], t['sock_atlas_right'])]}

    def obj(paineis):
        v, vt, f = [], [], []
        for (x0, y0, x1, y1, z), ((u0, w0, u1, w1), n) in paineis:
            a, t = len(v) + 1, len(vt) + 1
            v += [(x, y, zz) for zz in (z, -z) for x, y in ((x0, y0), (x1, y0), (x1, y1), (x0, y1))]
            vt += [(u0 / n, 1 - w1 / n), (u1 / n, 1 - w1 / n), (u1 / n, 1 - w0 / n), (u0 / n, 1 - w0 / n)]
            f += ['f ' + ' '.join(f'{a + i}/{t + i}/1' for i in range(4)),
                  f'f {a + 4}/{t} {a + 7}/{t + 3} {a + 6}/{t + 2}', f'f {a + 4}/{t} {a + 6}/{t + 2} {a + 5}/{t + 1}']
        linhas = ['v %g %g %g' % p for p in v] + ['vt %.4f %.4f' % p for p in vt] + ['vn 0 0 1'] + f
        return ('\n'.join(linhas) + '\n').encode()

    # FM24 moves the torso and puts the socks on their strips (the FM24 section's layout).
    (t0, t1, t2, t3), _ = fm['torso_front_back_shoulders']
    fm24 = dict(fm, torso_front_back_shoulders=((t0 + DX24, t1, t2 + DX24, t3), 1024),
                sock_atlas_left=((MEIAS24[0][2], 423, MEIAS24[0][2] + 200, 692), 1024),
                sock_atlas_right=((MEIAS24[1][2], 423, MEIAS24[1][2] + 200, 692), 1024))
    f, p = pecas(fm), pecas(pes)
    for pasta, nomes, t in (('3d', ('KitShortSleeveTop_Male_01_LOD0', 'KitShorts_Male_01_LOD0', 'KitSocks_Male_01_LOD0'), f),
                            ('3d27', ('ShirtShortSleevesTopMeso_Male_01_LOD0', 'KitShortsMeso_Male_01_LOD0',
                                      'KitSocksMeso_Male_01_LOD0'), f),
                            ('3d24', ('shirt', 'shorts', 'socks'), pecas(fm24))):
        for nome, paineis in zip(nomes, t.values()):
            gravar(f'{pasta}/{nome}.obj', obj(paineis))
    # PES: the shirt in three pieces (body, sleeves, collar band) and the shorts' waistband on the
    # top strip of the shorts rectangle.
    (s0, s1, s2, _), _ = pes['shorts_atlas_left']
    for nome, paineis in (('shirt_out', p['shirt'][:1]), ('sleeve_short_001', p['shirt'][1:]),
                          ('collar_001', [((-.12, .95, .12, 1.02, .06), ((672, 1877, 1376, 1959), 2048))]),
                          ('pants_001', p['shorts']),
                          ('pants_out_sub', [((-.3, .1, .3, .15, .11), ((s0, s1, s2, s1 + 50), 2048))]),
                          ('socks_middle', p['socks'])):
        gravar(f'3dpes/{nome}.obj', obj(paineis))


# === end 3D meshes ===


if __name__ == '__main__':
    # Every function whose name starts with gerar_ writes its files, in file order.
    malha()
    tabela_fm27()
    tabelas_fm27()
    for nome, f in list(globals().items()):
        if nome.startswith('gerar_') and callable(f):
            f()
