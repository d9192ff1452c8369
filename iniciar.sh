#!/usr/bin/env bash
# Inicia o AlneRo aqui, no Linux: o substituto do servidor de atualização (stubs/ServidorAtualizacao)
# publicando stubs/conteudo-exemplo, e o AlneRo sobre o substituto do Photino (stubs/Photino),
# apontado para ele por ALNERO_SERVIDOR e SSL_CERT_FILE. Opções a mais vão para o servidor
# (por exemplo --pacote casca.zip --shell_asm_sha256 HEX). Ctrl+C encerra os dois.
set -eu
cd "$(dirname "$0")"
porta=${PORTA:-5443}
# Compila em silêncio; só mostra a saída se falhar.
compilar() { local saida; saida=$(dotnet build "$@" -nologo 2>&1) || { echo "$saida"; return 1; }; }
compilar stubs/ServidorAtualizacao
compilar src -p:PhotinoStandIn=true
dotnet stubs/ServidorAtualizacao/bin/Debug/net10.0/ServidorAtualizacao.dll --pasta stubs/conteudo-exemplo \
  --version 1.0.1 --build 2 --notes "Conteúdo de exemplo" --urls "https://localhost:$porta" "$@" &
servidor=$!
trap 'kill $servidor 2>/dev/null || true' EXIT
ALNERO_SERVIDOR="https://localhost:$porta" SSL_CERT_FILE="$PWD/stubs/ServidorAtualizacao/localhost.crt" \
  dotnet src/bin/Debug/net10.0/AlneRo.dll
