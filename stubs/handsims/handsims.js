// Stand-in for the outside hand simulator that DeckOld's batch files drive (HandSims.au3 through
// DoAllHands.bat), which can't be had. It deals Monte Carlo trials, evaluates the hands with the
// npm package phe, removes dead cards and splits ties, and writes the text rows that the
// library's own loaders read. Ranges are the first N hands of the ranking order in the hands file.
//   node handsims.js <hands file> <output folder> [trials]
'use strict'
const fs = require('fs')
const path = require('path')
const { cardCode, evaluateCardCodes } = require('phe')

const hands = fs.readFileSync(process.argv[2], 'utf8').split(/\r?\n/).filter(h => h.length > 0)
const outDir = process.argv[3]
const trials = parseInt(process.argv[4] || '4000', 10)
// The ranks with three-way samples and the equity grid's calling percentages, as in DeckOld.
const sampledRanks = [1, 2, 3, 4, 5, 6, 7, 8, 9, 11, 13, 14, 16, 17, 20, 24, 29, 34, 38, 44, 56, 73, 90, 111, 140, 169]
const callingPercentages = [0, 1, 2, 3, 4, 5, 6, 8, 10, 13, 16, 20, 25, 30, 40, 50, 75, 100]

let seed = 20261213
function random(n) {
  seed = (seed + 0x6D2B79F5) | 0
  let t = Math.imul(seed ^ (seed >>> 15), 1 | seed)
  t = (t + Math.imul(t ^ (t >>> 7), 61 | t)) ^ t
  return Math.floor(((t ^ (t >>> 14)) >>> 0) / 4294967296 * n)
}

// The two-card combos of a hand class such as "AA", "AKs" or "AK".
function combos(hand) {
  const result = []
  const suits = 'cdhs'
  for (let i = 0; i < 4; i++) {
    for (let j = 0; j < 4; j++) {
      const pair = hand[0] === hand[1]
      if ((pair && j <= i) || (hand.length === 3 && i !== j) || (!pair && hand.length === 2 && i === j)) continue
      result.push([cardCode(hand[0], suits[i]), cardCode(hand[1], suits[j])])
    }
  }
  return result
}
const handCombos = hands.map(combos)
const topRanges = [[]]
for (let n = 1; n <= hands.length; n++) topRanges.push(topRanges[n - 1].concat(handCombos[n - 1]))

// The hand count of a calling percentage, counted as DeckOld.ToHandRank(0.01 * p) counts it.
function percentToRank(percent) {
  const index = Math.trunc(1000 * (0.01 * percent))
  if (index > 999) return hands.length
  let count = 0
  for (let n = 1; n <= hands.length; n++) {
    count += handCombos[n - 1].length
    if (Math.trunc(1000 * (count / 1326)) - 1 >= index) return n
  }
  return hands.length
}

// Each player's share of the pot over the trials, in percent, or null when no deal is possible.
function simulate(players) {
  const shares = new Float64Array(players.length)
  const used = new Uint8Array(52)
  const deck = new Int32Array(52)
  const holes = []
  const values = []
  let done = 0
  let attempts = 0
  while (done < trials) {
    if (++attempts > 100000 && done === 0) return null
    used.fill(0)
    let dealt = true
    for (let p = 0; p < players.length && dealt; p++) {
      const hole = players[p][random(players[p].length)]
      dealt = !used[hole[0]] && !used[hole[1]]
      used[hole[0]] = used[hole[1]] = 1
      holes[p] = hole
    }
    if (!dealt) continue
    let n = 0
    for (let c = 0; c < 52; c++) if (!used[c]) deck[n++] = c
    for (let i = 0; i < 5; i++) {
      const j = i + random(n - i)
      const card = deck[i]; deck[i] = deck[j]; deck[j] = card
    }
    let best = Infinity
    let winners = 0
    for (let p = 0; p < players.length; p++) {
      values[p] = evaluateCardCodes([holes[p][0], holes[p][1], deck[0], deck[1], deck[2], deck[3], deck[4]])
      if (values[p] < best) { best = values[p]; winners = 1 } else if (values[p] === best) winners++
    }
    for (let p = 0; p < players.length; p++) if (values[p] === best) shares[p] += 1 / winners
    done++
  }
  return Array.from(shares, s => (100 * s / trials).toFixed(2))
}

function write(name, rows) {
  fs.writeFileSync(path.join(outDir, name), rows.join('\n') + '\n')
  console.log('%s: %d rows', name, rows.length)
}

fs.mkdirSync(outDir, { recursive: true })
fs.writeFileSync(path.join(outDir, 'SampledHandRanks.txt'), sampledRanks.join('\n') + '\n')

// Hand against the top N hands, and against two sampled ranges (hand, opponent 1 shares).
const handRows = []
hands.forEach((hand, h) => {
  for (let n = 1; n <= hands.length; n++) {
    const s = simulate([handCombos[h], topRanges[n]])
    handRows.push([hand, n, 0].concat(s || ['0.00', '0.00']).join(','))
  }
  sampledRanks.forEach((r1, i) => sampledRanks.slice(i).forEach(r2 => {
    const s = simulate([handCombos[h], topRanges[r1], topRanges[r2]])
    handRows.push([hand, r1, r2].concat(s ? s.slice(0, 2) : ['0.00', '0.00']).join(','))
  }))
})
write('HandVsRangeVsRange.txt', handRows)

// Range against range for every pair of ranks, the tighter range first.
const rangeRows = []
for (let r1 = 1; r1 <= hands.length; r1++) {
  for (let r2 = r1 + 1; r2 <= hands.length; r2++) {
    rangeRows.push(['xx', r1, r2].concat(simulate([topRanges[r1], topRanges[r2]])).join(','))
  }
}
write('RangeVsRange.txt', rangeRows)

// Three ranges at the sampled ranks: ranks in columns 1, 3 and 5, shares in columns 7 to 9.
const threeRows = []
sampledRanks.forEach((r1, i) => sampledRanks.slice(i).forEach((r2, j) => sampledRanks.slice(i + j).forEach(r3 => {
  const s = simulate([topRanges[r1], topRanges[r2], topRanges[r3]]) || ['33.33', '33.33', '33.33']
  threeRows.push(['xx', r1, 0, r2, 0, r3, 0].concat(s).join(','))
})))
write('RangeVsRangeVsRange.txt', threeRows)

// The equity grid: hero against callers of the top p1% and p2% (0 is no caller), hero's share
// and the tighter caller's share.
const equityRows = []
hands.forEach((hand, h) => callingPercentages.forEach((p1, i) => callingPercentages.slice(i).forEach(p2 => {
  const players = [handCombos[h]].concat([p1, p2].filter(p => p > 0).map(p => topRanges[percentToRank(p)]))
  const s = simulate(players) || ['0.00', '0.00']
  equityRows.push([hand, p1, p2, s[0], (p1 > 0) ? s[1] : '0.00'].join(','))
})))
write('Equity.txt', equityRows)
