# Stand-in voor de echte Whisper-spraakmodellen, die hier niet te downloaden zijn.
# Schrijft een Whisper-model in het (oude) ggml-formaat van whisper.cpp met willekeurige
# gewichten (vaste seed): een laag, breedte 32, een kop; zo'n 4 MB. Whisper.net laadt en
# draait het als een echt model. De tekst die eruit komt is onzin, maar wel berekend uit
# de audio: Nederlands ogende woorden van lettergrepen.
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
N_TEKST = 50257  # gewone tokens (0..50256); whisper.cpp vult de speciale tokens zelf aan
NL, NOSP, BEG = 50259 + 12, 50362, 50364  # <|nl|>, <|nospeech|>, tijdstempel 0.00
import os
EMB_SCHAAL = float(os.environ.get("EMB", "0.45"))
LN_GEWICHT = float(os.environ.get("LNW", "10"))
VAST = float(os.environ.get("VAST", "15"))
TS_VOORKEUR = float(os.environ.get("TSV", "0.8"))
TS_HELLING = float(os.environ.get("TSH", "1.5"))
NL_VOORKEUR = float(os.environ.get("NLV", "3"))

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


def schrijf(pad):
    s = N_STATE
    with open(pad, "wb") as uit:
        uit.write(struct.pack("<I", 0x67676D6C))  # "ggml"
        uit.write(struct.pack("<11i", N_VOCAB, N_AUDIO_CTX, s, N_HEAD, N_LAYER,
                              N_TEXT_CTX, s, N_HEAD, N_LAYER, N_MELS, 1))

        # Mel-filters: driehoeken over het spectrum, n_mel x n_fft.
        uit.write(struct.pack("<ii", N_MELS, N_FFT))
        for m in range(N_MELS):
            midden = (m + 1) * (N_FFT - 1) / (N_MELS + 1)
            breed = (N_FFT - 1) / (N_MELS + 1)
            rij = [max(0.0, 1.0 - abs(f - midden) / breed) for f in range(N_FFT)]
            uit.write(struct.pack("<%df" % N_FFT, *rij))

        # Woordenlijst: eerst de 256 losse bytes (" " daarbij), dan unieke woorden.
        uit.write(struct.pack("<i", N_TEKST))
        bron = woorden()
        for i in range(N_TEKST):
            token = bytes([i]) if i < 256 else next(bron)
            uit.write(struct.pack("<i", len(token)) + token)

        def lin(naam, n_in, n_uit, bias=True, schaal=1.0):  # 2-D gewicht in f16, bias in f32
            tensor(uit, naam + ".weight", [n_in, n_uit], True, willekeurig(n_in * n_uit, schaal * n_in ** -0.5))
            if bias:
                tensor(uit, naam + ".bias", [n_uit], False, willekeurig(n_uit, 0.02))

        def norm(naam):
            tensor(uit, naam + ".weight", [s], False, [1.0] * s)
            tensor(uit, naam + ".bias", [s], False, [0.0] * s)

        def aandacht(naam, q=1.0, o=1.0):
            lin(naam + ".query", s, s, schaal=q)
            lin(naam + ".key", s, s, bias=False)
            lin(naam + ".value", s, s)
            lin(naam + ".out", s, s, schaal=o)

        def mlp(blok):
            lin(blok + ".mlp.0", s, 4 * s)
            lin(blok + ".mlp.2", 4 * s, s)
            norm(blok + ".mlp_ln")

        # Encoder
        tensor(uit, "encoder.positional_embedding", [s, N_AUDIO_CTX], False, willekeurig(s * N_AUDIO_CTX, 0.1))
        tensor(uit, "encoder.conv1.weight", [3, N_MELS, s], True, willekeurig(3 * N_MELS * s, (3 * N_MELS) ** -0.5))
        tensor(uit, "encoder.conv1.bias", [1, s], False, willekeurig(s, 0.02))
        tensor(uit, "encoder.conv2.weight", [3, s, s], True, willekeurig(3 * s * s, (3 * s) ** -0.5))
        tensor(uit, "encoder.conv2.bias", [1, s], False, willekeurig(s, 0.02))
        for i in range(N_LAYER):
            blok = "encoder.blocks.%d" % i
            aandacht(blok + ".attn")
            norm(blok + ".attn_ln")
            mlp(blok)
        norm("encoder.ln_post")

        # Decoder. Woordkeuze = token_embedding . h met h = decoder.ln(x). Dimensie 0 van h is
        # vast (ln: gewicht 0, bias VAST), zodat dimensie 0 van een token-embedding een vaste
        # voorkeur voor dat token geeft: tijdstempels krijgen er een (hoe later, hoe meer), zodat
        # een segment na een paar woorden eindigt; <|nospeech|> krijgt een afkeer, "nl" een
        # voorkeur bij taalherkenning. De 256 losse bytes krijgen een nul-embedding: die worden
        # nooit gekozen, de uitvoer bestaat uit woorden.
        tensor(uit, "decoder.positional_embedding", [s, N_TEXT_CTX], False, willekeurig(s * N_TEXT_CTX, float(os.environ.get("PE", "1"))))
        emb = []
        for t in range(N_VOCAB):
            if t < 256:
                emb += [0.0] * s
                continue
            voorkeur = 0.0
            if t >= BEG:
                voorkeur = TS_VOORKEUR + TS_HELLING * (t - BEG) / (N_VOCAB - BEG)
            elif t == NOSP:
                voorkeur = -2.0
            elif t == NL:
                voorkeur = NL_VOORKEUR
            emb += [voorkeur] + willekeurig(s - 1, EMB_SCHAAL)
        tensor(uit, "decoder.token_embedding.weight", [s, N_VOCAB], True, emb)
        for i in range(N_LAYER):
            blok = "decoder.blocks.%d" % i
            aandacht(blok + ".attn")
            norm(blok + ".attn_ln")
            aandacht(blok + ".cross_attn", float(os.environ.get("XQ", "1")), float(os.environ.get("XO", "1")))
            norm(blok + ".cross_attn_ln")
            mlp(blok)
        tensor(uit, "decoder.ln.weight", [s], False, [0.0] + [LN_GEWICHT] * (s - 1))
        tensor(uit, "decoder.ln.bias", [s], False, [VAST] + [0.0] * (s - 1))


if __name__ == "__main__":
    if len(sys.argv) != 2:
        sys.exit("gebruik: python3 stubs/maak-model.py <uitvoer.bin>")
    schrijf(sys.argv[1])
