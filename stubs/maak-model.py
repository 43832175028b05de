# Stand-in voor de echte Whisper-spraakmodellen, die hier niet te downloaden zijn.
# Schrijft een Whisper-model in het (oude) ggml-formaat van whisper.cpp met willekeurige
# gewichten (vaste seed): een laag, breedte 32, een kop; zo'n 4 MB. Whisper.net laadt en
# draait het als een echt model, in een fractie van een seconde. De tekst die eruit komt
# is onzin, maar wel berekend uit de audio: een paar Nederlands ogende woorden per
# venster van 30 seconden, als segment van 0.00 tot ongeveer 2.00 s in dat venster.
#
# Gebruik: python3 stubs/maak-model.py <uitvoer.bin>
#
# Opbouw (zie whisper_model_load in whisper.cpp en models/convert-pt-to-ggml.py):
#   magic, hparams, mel-filters, woordenlijst, daarna per tensor:
#   n_dims, naamlengte, type (0 = f32, 1 = f16), afmetingen (ne[0] eerst), naam, data.
import random
import struct
import sys

N_VOCAB, N_AUDIO_CTX, N_TEXT_CTX, N_MELS, N_FFT = 51865, 1500, 448, 80, 201
N_STATE, N_HEAD, N_LAYER = 32, 1, 1
N_TEKST = 50257                 # gewone tokens 0..50256; whisper.cpp vult de speciale zelf aan
EOT, NL, NOSP, BEG = 50257, 50259 + 12, 50362, 50364  # BEG = tijdstempel 0.00, dan per 0.02 s

# Afstelling (zie embedding() hieronder).
EMB, LN_GEWICHT = 0.05, 88.0    # klein in de invoer, groot in de uitvoer: geen herhaallus
VAST = 15.0                     # h[0]: vaste waarde, maakt embedding[0] een voorkeur
TS_VOORKEUR, TS_PIEK, TS_STEIL, TS_RUIS = 5.9, 100, 25.0, 0.2  # eind-tijdstempel rond 2.00 s
MERK, EOT_MERK = 20.0, 80.0     # na een late tijdstempel komt <|endoftext|>
NL_VOORKEUR = 8.0
KRUIS_Q, KRUIS_O, POSITIE = 3.0, 2.0, 1.5  # scherpe, sterke kruisaandacht: tekst volgt audio

rnd = random.Random(2024)


def woorden():
    """Unieke woorden van lettergrepen, elk met spatie ervoor (zoals GPT-2-tokens)."""
    begin = ["b", "d", "g", "h", "k", "l", "m", "n", "p", "r", "s", "t", "v", "w", "z",
             "st", "sch", "br", "gr", "kl", "sp", "tr", "vr", "zw", "bl"]
    klank = ["a", "e", "i", "o", "u", "aa", "ee", "oo", "ie", "oe", "ij", "ui", "eu", "ou"]
    eind = ["", "n", "k", "t", "l", "r", "s", "m", "nd", "ng", "cht", "rt", "ls"]
    grepen = [b + k + e for b in begin for k in klank for e in eind]
    gezien = set()
    while True:
        woord = " " + "".join(rnd.choice(grepen) for _ in range(rnd.choice((1, 2, 2, 3))))
        if woord not in gezien:
            gezien.add(woord)
            yield woord.encode("utf-8")


def tensor(uit, naam, ne, f16, waarden):
    uit.write(struct.pack("<iii", len(ne), len(naam), 1 if f16 else 0))
    uit.write(struct.pack("<%di" % len(ne), *ne))
    uit.write(naam.encode("ascii"))
    uit.write(struct.pack("<%d%s" % (len(waarden), "e" if f16 else "f"), *waarden))


def willekeurig(n, schaal):
    return [rnd.gauss(0.0, schaal) for _ in range(n)]


def embedding(t, s):
    """Rij t van decoder.token_embedding: [voorkeur, merk, willekeurig...].

    De decoder kiest het token met de grootste embedding . h, h = decoder.ln(x). Daarin is
    h[0] vast (VAST), dus embedding[0] is een vaste voorkeur voor het token. Dimensie 1
    van x is precies embedding[1] van het invoertoken (niets anders schrijft erin): een merk
    op late tijdstempels, waarop <|endoftext|> sterk reageert. Zo loopt elk venster van
    30 s: tijdstempel 0.00, een paar woorden (na elk woord is de kans op een tijdstempel
    zo'n 20%), een tijdstempel rond TS_PIEK (2 s), <|endoftext|>. Eindigt een venster op
    een losse tijdstempel, dan slaat whisper.cpp de rest van dat venster over.
    """
    if t < 256:                      # losse bytes: nooit kiezen, uitvoer bestaat uit woorden
        return [0.0] * s
    voorkeur, merk, schaal = 0.0, 0.0, EMB
    if t >= BEG:
        k = t - BEG
        if k == 0:                   # begin van een stukje: liefst 0.00
            voorkeur = TS_VOORKEUR - 1
        else:                        # einde: rond PIEK, en nooit 0.00
            voorkeur = TS_VOORKEUR - abs(k - TS_PIEK) / TS_STEIL
            merk = MERK if k > 50 else 0.0
        schaal *= TS_RUIS
    elif t == EOT:
        merk = EOT_MERK
    elif t == NOSP:
        voorkeur = -2.0
    elif t == NL:                    # taalherkenning: liefst Nederlands
        voorkeur = NL_VOORKEUR
    return [voorkeur, merk] + willekeurig(s - 2, schaal)


def schrijf(pad):
    s = N_STATE
    with open(pad, "wb") as uit:
        uit.write(struct.pack("<I", 0x67676D6C))  # "ggml"
        uit.write(struct.pack("<11i", N_VOCAB, N_AUDIO_CTX, s, N_HEAD, N_LAYER,
                              N_TEXT_CTX, s, N_HEAD, N_LAYER, N_MELS, 1))

        # Mel-filters: driehoeken over het spectrum, n_mel x n_fft.
        uit.write(struct.pack("<ii", N_MELS, N_FFT))
        for m in range(N_MELS):
            midden, breed = (m + 1) * (N_FFT - 1) / (N_MELS + 1), (N_FFT - 1) / (N_MELS + 1)
            uit.write(struct.pack("<%df" % N_FFT, *[max(0.0, 1.0 - abs(f - midden) / breed)
                                                   for f in range(N_FFT)]))

        # Woordenlijst: eerst de 256 losse bytes (" " daarbij), dan unieke woorden.
        uit.write(struct.pack("<i", N_TEKST))
        bron = woorden()
        for i in range(N_TEKST):
            token = bytes([i]) if i < 256 else next(bron)
            uit.write(struct.pack("<i", len(token)) + token)

        def lin(naam, n_in, n_uit, bias=True, schaal=1.0, vrij=()):
            """2-D gewicht in f16, bias in f32; in de uitgangen 'vrij' schrijft hij niets."""
            w = willekeurig(n_in * n_uit, schaal * n_in ** -0.5)
            b = [0.0] * n_uit if naam.startswith("encoder") else willekeurig(n_uit, 0.02)
            for o in vrij:
                w[o * n_in:(o + 1) * n_in] = [0.0] * n_in
                b[o] = 0.0
            tensor(uit, naam + ".weight", [n_in, n_uit], True, w)
            if bias:
                tensor(uit, naam + ".bias", [n_uit], False, b)

        def norm(naam):
            tensor(uit, naam + ".weight", [s], False, [1.0] * s)
            tensor(uit, naam + ".bias", [s], False, [0.0] * s)

        def blok(naam, kruis=False):
            vrij = (0, 1) if naam.startswith("decoder") else ()
            aandacht = [("attn", 1.0, 1.0)] + ([("cross_attn", KRUIS_Q, KRUIS_O)] if kruis else [])
            for a, q, o in aandacht:
                lin(naam + "." + a + ".query", s, s, schaal=q)
                lin(naam + "." + a + ".key", s, s, bias=False)
                lin(naam + "." + a + ".value", s, s)
                lin(naam + "." + a + ".out", s, s, schaal=o, vrij=vrij)
                norm(naam + "." + a + "_ln")
            lin(naam + ".mlp.0", s, 4 * s)
            lin(naam + ".mlp.2", 4 * s, s, vrij=vrij)
            norm(naam + ".mlp_ln")

        # Encoder zonder biases en positie, en elk filter van conv1 telt op tot nul: stilte
        # (een vlak spectrum) wordt zo overal precies nul en de decoder kijkt naar de spraak.
        conv1 = []
        for _ in range(s):
            filt = willekeurig(3 * N_MELS, (3 * N_MELS) ** -0.5)
            conv1 += [w - sum(filt) / len(filt) for w in filt]
        tensor(uit, "encoder.positional_embedding", [s, N_AUDIO_CTX], False, [0.0] * (s * N_AUDIO_CTX))
        tensor(uit, "encoder.conv1.weight", [3, N_MELS, s], True, conv1)
        tensor(uit, "encoder.conv1.bias", [1, s], False, [0.0] * s)
        tensor(uit, "encoder.conv2.weight", [3, s, s], True, willekeurig(3 * s * s, (3 * s) ** -0.5))
        tensor(uit, "encoder.conv2.bias", [1, s], False, [0.0] * s)
        for i in range(N_LAYER):
            blok("encoder.blocks.%d" % i)
        norm("encoder.ln_post")

        # Decoder
        pe = []
        for _ in range(N_TEXT_CTX):
            pe += [0.0, 0.0] + willekeurig(s - 2, POSITIE)
        tensor(uit, "decoder.positional_embedding", [s, N_TEXT_CTX], False, pe)
        emb = []
        for t in range(N_VOCAB):
            emb += embedding(t, s)
        tensor(uit, "decoder.token_embedding.weight", [s, N_VOCAB], True, emb)
        for i in range(N_LAYER):
            blok("decoder.blocks.%d" % i, kruis=True)
        tensor(uit, "decoder.ln.weight", [s], False, [0.0, 1.0] + [LN_GEWICHT] * (s - 2))
        tensor(uit, "decoder.ln.bias", [s], False, [VAST] + [0.0] * (s - 1))


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit("gebruik: python3 stubs/maak-model.py <uitvoer.bin>")
    schrijf(sys.argv[1])
