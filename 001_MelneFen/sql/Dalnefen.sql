-- The company database (Dalnefen...): the tables and views the code uses, in T-SQL.
-- Menu permissions per user and form.
CREATE TABLE Acessos (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Utilizador varchar(2) NULL, Form varchar(50) NULL, Ctrl varchar(50) NULL, Value smallint NULL
)
GO
-- Database version, one row of 12 digits.
CREATE TABLE Actualiza (
    Versao varchar(12) NULL
)
GO
-- Print queue of closed documents.
CREATE TABLE AlbeTorDocs (
    MachineName varchar(128) NULL, Printer varchar(128) NULL, Utilizador varchar(2) NULL,
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL
)
GO
-- VAT-on-receipt allocations between two documents.
CREATE TABLE AtribuiIvaCaixa (
    Tipo0 varchar(3) NULL, Num0 varchar(8) NULL, Ano0 varchar(4) NULL,
    Tipo1 varchar(3) NULL, Num1 varchar(8) NULL, Ano1 varchar(4) NULL,
    TabIva varchar(2) NULL, Incidencia money NULL, Montante money NULL, ValorIRS money NULL
)
GO
CREATE TABLE Clientes (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Codigo varchar(10) NULL, Descricao varchar(90) NULL, DescricaoOutra varchar(100) NULL, Deferencia varchar(10) NULL,
    Morada varchar(200) NULL, Local varchar(60) NULL, CodPost varchar(10) NULL, Contribuinte varchar(20) NULL,
    Telefone varchar(20) NULL, Fax varchar(20) NULL, Telemovel varchar(20) NULL, Email varchar(30) NULL, Site varchar(30) NULL,
    Policia varchar(20) NULL, Rua varchar(60) NULL, Distrito varchar(30) NULL, Pais varchar(30) NULL,
    Situacao varchar(5) NULL, Grupo varchar(5) NULL, Familia varchar(5) NULL, Subfamilia varchar(5) NULL,
    TipoCli varchar(5) NULL, Vendedor varchar(5) NULL, Vendedores varchar(50) NULL, CliVendedor smallint NULL,
    Diversos varchar(1) NULL, PrecoStock varchar(1) NULL, LimiteCredito money NULL, CondPag smallint NULL,
    Desconto1 money NULL, Desconto2 money NULL, Desconto3 money NULL, PagaComo varchar(5) NULL, DescontoPP money NULL,
    DescontoFinanceiroPerc money NULL, TaxaAgravamento money NULL, DescontoTabelado varchar(10) NULL,
    FormulaIva smallint NULL, TipoRetencao varchar(3) NULL, MotivoRetencao varchar(60) NULL, ClienteIRS smallint NULL,
    Impostos varchar(50) NULL,
    ArreValor smallint NULL, ArreIva smallint NULL, ArreDesc smallint NULL, ArreMerLin smallint NULL,
    ArreDescLin smallint NULL, ArreIvaLin smallint NULL, ArreMerGeral smallint NULL, ArreDescGeral smallint NULL,
    ArreIvaGeral smallint NULL, ArreTotalGeral smallint NULL, DecValor smallint NULL, DecIva smallint NULL,
    DecDesc smallint NULL, DecMerLin smallint NULL, DecDescLin smallint NULL, DecIvaLin smallint NULL,
    DecMerGeral smallint NULL, DecDescGeral smallint NULL, DecIvaGeral smallint NULL, DecTotalGeral smallint NULL,
    DocVencDiasControlo smallint NULL, DocVencRecebeAviso smallint NULL, DocVencBloqueiaFacturas smallint NULL,
    DocVencBloqueiaDevolucoes smallint NULL, DocVencVPronto_NA smallint NULL, DocVencRecebimentos smallint NULL,
    DocVencBloqueiaGuias smallint NULL, DocVencUtilizador varchar(30) NULL,
    Observa text NULL, DataCriacao varchar(17) NULL, DataNascimento varchar(17) NULL,
    SujeitoPassivo smallint NULL, RGPD smallint NULL
)
GO
-- Table reservations; Cliente holds a ';'-separated list of table codes.
CREATE TABLE Clientes_Reservas (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Cliente text NULL, Data varchar(10) NULL, Hora varchar(5) NULL, Descricao varchar(100) NULL,
    Contacto varchar(100) NULL, NumPessoas smallint NULL
)
GO
-- Menu compositions: the components of a product.
CREATE TABLE Composicao (
    Produto varchar(15) NULL, ProdutoComp varchar(15) NULL, Quantidade decimal(18,3) NULL, Preco varchar(1) NULL,
    PrecoValor money NULL, ValorFinal money NULL, PrecoVigora smallint NULL, InibirMensagemAviso smallint NULL,
    PrecoVigora_Comp smallint NULL, DataInicial varchar(17) NULL, DataFinal varchar(17) NULL, QtyCtrl decimal(18,3) NULL,
    ProdutoCompOp smallint NULL, ProdutoCompAgrup varchar(60) NULL, ProdutoCompAgrupBackCor int NULL,
    ProdutoCompAgrupForeCor int NULL, ProdutoCompNumMaxSel int NULL
)
GO
CREATE TABLE Config_POSProdutosFAV (
    Codigo varchar(15) NULL, Produto varchar(15) NULL, Ordem smallint NULL
)
GO
CREATE TABLE Config_POSProdutosGFS (
    Codigo varchar(15) NULL, ChaveTab varchar(50) NULL, ChaveCodigo varchar(50) NULL
)
GO
-- Multibanco entity of the company.
CREATE TABLE ConfigSIBS (
    Entidade varchar(10) NULL, SubEntidade varchar(10) NULL
)
GO
-- Loading and unloading data of transport documents.
CREATE TABLE DadosTransporte (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Terceiro varchar(10) NULL, CliFor varchar(1) NULL,
    Data_Inicio varchar(10) NULL, Hora_Inicio varchar(5) NULL, Data_Fim varchar(10) NULL, Hora_Fim varchar(5) NULL,
    Data_Recepcao varchar(10) NULL, Data_Entrega varchar(10) NULL,
    Carga_EntregaID varchar(255) NULL, Carga_ArmazemDescricao varchar(50) NULL, Carga_Localizacao varchar(30) NULL,
    Carga_CodPostal varchar(10) NULL, Carga_Rua varchar(50) NULL, Carga_Policia varchar(10) NULL,
    Carga_Morada varchar(50) NULL, Carga_Localidade varchar(50) NULL, Carga_Distrito varchar(50) NULL, Carga_Pais varchar(2) NULL,
    Descarga_EntregaID varchar(255) NULL, Descarga_ArmazemDescricao varchar(50) NULL, Descarga_Localizacao varchar(30) NULL,
    Descarga_CodPostal varchar(10) NULL, Descarga_Rua varchar(50) NULL, Descarga_Policia varchar(10) NULL,
    Descarga_Morada varchar(50) NULL, Descarga_Localidade varchar(50) NULL, Descarga_Distrito varchar(50) NULL,
    Descarga_Pais varchar(2) NULL, Saft_Afecta varchar(1) NULL
)
GO
-- Electronic payment settings; copied whole to the pads. Its columns come with the payment helpers.
CREATE TABLE ECU4_EPagamentos_Configura (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY
)
GO
CREATE TABLE ECU4_EPagamentos_Transactions (
    TransactionID varchar(50) NULL, Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL,
    TransactionTipo varchar(10) NULL, STransactionTimeStamp varchar(50) NULL, EstadoElsif varchar(50) NULL
)
GO
CREATE TABLE ECU4_SIBSGateway_Transactions (
    TransactionID varchar(50) NULL, Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL,
    LastStatus varchar(50) NULL, Valor money NULL, STransactionTimeStamp varchar(50) NULL
)
GO
-- Suppliers.
CREATE TABLE Fornece (
    Codigo varchar(10) NULL, Impostos varchar(50) NULL, ArreIvaLin smallint NULL, DecIvaLin smallint NULL,
    ArreIvaGeral smallint NULL, DecIvaGeral smallint NULL
)
GO
-- Kitchen and bar order tickets.
CREATE TABLE HistoricoCopa (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Produto varchar(15) NULL, Descricao varchar(50) NULL, Quantidade money NULL, Cliente varchar(10) NULL,
    ObsLinha varchar(100) NULL, Utilizador varchar(2) NULL, DataSys datetime NULL,
    PodeImprimir varchar(1) NULL, Anulacao varchar(1) NULL, JaImprimiu varchar(1) NULL, Disponivel varchar(1) NULL,
    IdentificaMovPro varchar(50) NULL, DataSysDisponivel varchar(19) NULL, DataSysAnulacao varchar(16) NULL,
    DataPedido varchar(10) NULL, NumeroPedido varchar(4) NULL, HoraPedido varchar(5) NULL,
    Entregue varchar(1) NULL DEFAULT 'N'
)
GO
-- Transport-guide lines.
CREATE TABLE HistoricoGuias (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Codigo varchar(15) NULL,
    Identifica varchar(50) NULL, IvaTabela varchar(2) NULL
)
GO
-- Line notes offered per product.
CREATE TABLE HistoricoObs (
    Codigo varchar(13) NULL, Observa varchar(800) NULL, Produto varchar(15) NULL
)
GO
CREATE TABLE HistoricoObsPro (
    Codigo varchar(13) NULL, Produto varchar(15) NULL
)
GO
-- Per-line tax text prepared for printing.
CREATE TABLE ImpDocImpostosMovProduto (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Identifica varchar(50) NULL, StringImprime text NULL
)
GO
-- Extra taxes of each document line.
CREATE TABLE ImpostosMovProduto (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, CliFor varchar(3) NULL, Terceiro varchar(10) NULL,
    Produto varchar(15) NULL, Identifica varchar(50) NULL, CodigoImposto varchar(10) NULL,
    ValorUnitario money NULL, Factor1 money NULL, Factor2 money NULL, Factor3 money NULL,
    Incidencia money NULL, Imposto money NULL, ValorIva money NULL, TaxaIva money NULL, TabIva varchar(2) NULL,
    MotivoIseIva varchar(3) NULL, UltValorComIva money NULL, Processa varchar(1) NULL, Act_UPC varchar(1) NULL,
    Utilizador varchar(2) NULL, DataSys datetime NULL, Estado varchar(1) NULL, Estado_DataSys datetime NULL,
    Estado_Utilizador varchar(2) NULL, Estado_Motivo varchar(255) NULL
)
GO
-- Extra taxes of each document, per VAT rate.
CREATE TABLE ImpostosMovTerceiro (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, CliFor varchar(1) NULL, Terceiro varchar(10) NULL,
    CodigoImposto varchar(20) NULL, Incidencia money NULL, Imposto money NULL,
    TabIva1 varchar(3) NULL, TabIva2 varchar(3) NULL, TabIva3 varchar(3) NULL,
    TabIva4 varchar(3) NULL, TabIva5 varchar(3) NULL, TabIva6 varchar(3) NULL,
    TaxaIva1 money NULL, TaxaIva2 money NULL, TaxaIva3 money NULL, TaxaIva4 money NULL, TaxaIva5 money NULL, TaxaIva6 money NULL,
    IncidIva1 money NULL, IncidIva2 money NULL, IncidIva3 money NULL, IncidIva4 money NULL, IncidIva5 money NULL, IncidIva6 money NULL,
    ValIva1 money NULL, ValIva2 money NULL, ValIva3 money NULL, ValIva4 money NULL, ValIva5 money NULL, ValIva6 money NULL,
    ValorIva money NULL, DataSys datetime NULL, Utilizador varchar(2) NULL, Estado varchar(1) NULL,
    Estado_DataSys datetime NULL, Estado_Utilizador varchar(2) NULL, Estado_Motivo varchar(255) NULL
)
GO
-- Serialises document closings (one row).
CREATE TABLE lockfaccli (
    tmp int NULL
)
GO
INSERT INTO lockfaccli (tmp) VALUES (0)
GO
-- Log_*: copies of cancelled documents, with the columns the QR code reads.
CREATE TABLE Log_HistoricoGuias (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Codigo varchar(15) NULL,
    Identifica varchar(50) NULL, IvaTabela varchar(2) NULL
)
GO
CREATE TABLE Log_ImpostosMovProduto (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Produto varchar(15) NULL,
    Identifica varchar(50) NULL, Imposto money NULL, TabIva varchar(2) NULL, MotivoIseIva varchar(3) NULL
)
GO
CREATE TABLE Log_MovCliente (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Data varchar(10) NULL, Estado varchar(1) NULL,
    NumDocAT varchar(30) NULL, Contribuinte varchar(30) NULL, Pais varchar(5) NULL,
    TabIva1 varchar(2) NULL, TaxIva1 money NULL, Valor1 money NULL, Desconto1 money NULL, ValIva1 money NULL, TabIva1MotivoIse varchar(60) NULL,
    TabIva2 varchar(2) NULL, TaxIva2 money NULL, Valor2 money NULL, Desconto2 money NULL, ValIva2 money NULL, TabIva2MotivoIse varchar(60) NULL,
    TabIva3 varchar(2) NULL, TaxIva3 money NULL, Valor3 money NULL, Desconto3 money NULL, ValIva3 money NULL, TabIva3MotivoIse varchar(60) NULL,
    TabIva4 varchar(2) NULL, TaxIva4 money NULL, Valor4 money NULL, Desconto4 money NULL, ValIva4 money NULL, TabIva4MotivoIse varchar(60) NULL,
    TabIva5 varchar(2) NULL, TaxIva5 money NULL, Valor5 money NULL, Desconto5 money NULL, ValIva5 money NULL, TabIva5MotivoIse varchar(60) NULL,
    TabIva6 varchar(2) NULL, TaxIva6 money NULL, Valor6 money NULL, Desconto6 money NULL, ValIva6 money NULL, TabIva6MotivoIse varchar(60) NULL,
    Iva money NULL, Valor money NULL, Desconto money NULL, TotalDoc money NULL, ValorIRS money NULL, Hash text NULL,
    TipoMovClassifica varchar(5) NULL, ATCUD text NULL, SAFT_IvaIseRegiao varchar(5) NULL, QRCode text NULL,
    ImpSelo money NULL, ReferenciaMB varchar(50) NULL, DescontoFinanceiroPerc money NULL, DataPrint varchar(10) NULL, TotalDocPrint money NULL
)
GO
CREATE TABLE Log_MovEnc (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Data varchar(10) NULL, Estado varchar(1) NULL,
    NumDocAT varchar(30) NULL, Contribuinte varchar(30) NULL, Pais varchar(5) NULL,
    TabIva1 varchar(2) NULL, TaxIva1 money NULL, Valor1 money NULL, Desconto1 money NULL, ValIva1 money NULL, TabIva1MotivoIse varchar(60) NULL,
    TabIva2 varchar(2) NULL, TaxIva2 money NULL, Valor2 money NULL, Desconto2 money NULL, ValIva2 money NULL, TabIva2MotivoIse varchar(60) NULL,
    TabIva3 varchar(2) NULL, TaxIva3 money NULL, Valor3 money NULL, Desconto3 money NULL, ValIva3 money NULL, TabIva3MotivoIse varchar(60) NULL,
    TabIva4 varchar(2) NULL, TaxIva4 money NULL, Valor4 money NULL, Desconto4 money NULL, ValIva4 money NULL, TabIva4MotivoIse varchar(60) NULL,
    TabIva5 varchar(2) NULL, TaxIva5 money NULL, Valor5 money NULL, Desconto5 money NULL, ValIva5 money NULL, TabIva5MotivoIse varchar(60) NULL,
    TabIva6 varchar(2) NULL, TaxIva6 money NULL, Valor6 money NULL, Desconto6 money NULL, ValIva6 money NULL, TabIva6MotivoIse varchar(60) NULL,
    Iva money NULL, Valor money NULL, Desconto money NULL, TotalDoc money NULL, ValorIRS money NULL, Hash text NULL,
    TipoMovClassifica varchar(5) NULL, ATCUD text NULL, SAFT_IvaIseRegiao varchar(5) NULL, QRCode text NULL
)
GO
CREATE TABLE Log_MovEncLi (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Codigo varchar(15) NULL,
    Identifica varchar(50) NULL, IvaTabela varchar(2) NULL
)
GO
CREATE TABLE Log_MovFornece (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Data varchar(10) NULL, Estado varchar(1) NULL,
    NumDocAT varchar(30) NULL, Contribuinte varchar(30) NULL, Pais varchar(5) NULL,
    TabIva1 varchar(2) NULL, TaxIva1 money NULL, Valor1 money NULL, Desconto1 money NULL, ValIva1 money NULL, TabIva1MotivoIse varchar(60) NULL,
    TabIva2 varchar(2) NULL, TaxIva2 money NULL, Valor2 money NULL, Desconto2 money NULL, ValIva2 money NULL, TabIva2MotivoIse varchar(60) NULL,
    TabIva3 varchar(2) NULL, TaxIva3 money NULL, Valor3 money NULL, Desconto3 money NULL, ValIva3 money NULL, TabIva3MotivoIse varchar(60) NULL,
    TabIva4 varchar(2) NULL, TaxIva4 money NULL, Valor4 money NULL, Desconto4 money NULL, ValIva4 money NULL, TabIva4MotivoIse varchar(60) NULL,
    TabIva5 varchar(2) NULL, TaxIva5 money NULL, Valor5 money NULL, Desconto5 money NULL, ValIva5 money NULL, TabIva5MotivoIse varchar(60) NULL,
    TabIva6 varchar(2) NULL, TaxIva6 money NULL, Valor6 money NULL, Desconto6 money NULL, ValIva6 money NULL, TabIva6MotivoIse varchar(60) NULL,
    Iva money NULL, Valor money NULL, Desconto money NULL, TotalDoc money NULL, ValorIRS money NULL, Hash text NULL,
    TipoMovClassifica varchar(5) NULL, ATCUD text NULL, SAFT_IvaIseRegiao varchar(5) NULL, QRCode text NULL
)
GO
CREATE TABLE Log_MovProduto (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Codigo varchar(15) NULL,
    Identifica varchar(50) NULL, IvaTabela varchar(2) NULL
)
GO
-- Cash movements.
CREATE TABLE MovCaixa (
    Caixa varchar(2) NULL, Data varchar(10) NULL, Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL,
    PagaComo varchar(1) NULL, Cambio varchar(1) NULL, Observa text NULL,
    Tabiva1 varchar(2) NULL, TaxIva1 money NULL, Valor1 money NULL, Desconto1 money NULL, ValIva1 money NULL, IvaIntra1 money NULL,
    Tabiva2 varchar(2) NULL, TaxIva2 money NULL, Valor2 money NULL, Desconto2 money NULL, ValIva2 money NULL, IvaIntra2 money NULL,
    Tabiva3 varchar(2) NULL, TaxIva3 money NULL, Valor3 money NULL, Desconto3 money NULL, ValIva3 money NULL, IvaIntra3 money NULL,
    Tabiva4 varchar(2) NULL, TaxIva4 money NULL, Valor4 money NULL, Desconto4 money NULL, ValIva4 money NULL, IvaIntra4 money NULL,
    Tabiva5 varchar(2) NULL, TaxIva5 money NULL, Valor5 money NULL, Desconto5 money NULL, ValIva5 money NULL, IvaIntra5 money NULL,
    Tabiva6 varchar(2) NULL, TaxIva6 money NULL, Valor6 money NULL, Desconto6 money NULL, ValIva6 money NULL, IvaIntra6 money NULL,
    Afecta varchar(2) NULL, ValorTotal money NULL, ValCambio money NULL, NomeEntidade varchar(50) NULL,
    Utilizador varchar(2) NULL, DataSys datetime NULL, Hora varchar(5) NULL, HoraSys varchar(8) NULL,
    Estado varchar(1) NULL, Estado_DataSys datetime NULL, Estado_Utilizador varchar(2) NULL, Estado_Motivo varchar(255) NULL,
    IdentificaMovBanco varchar(50) NULL
)
GO
-- Customer document headers.
CREATE TABLE MovCliente (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Data varchar(10) NULL,
    Codigo varchar(10) NULL, Descricao varchar(50) NULL, Morada varchar(50) NULL, Local varchar(50) NULL,
    CodPostal varchar(10) NULL, Deferencia varchar(20) NULL, Contribuinte varchar(30) NULL,
    Vendedor varchar(2) NULL, CondPag smallint NULL, DataVenc varchar(10) NULL,
    DescFinPer money NULL, DescFinVal money NULL, Valor money NULL, Iva money NULL, TotalDoc money NULL,
    SaldoDoc money NULL, Entregou money NULL, Afecta varchar(2) NULL, Modulo varchar(2) NULL, PagaComo varchar(1) NULL,
    Tabiva1 varchar(2) NULL, TaxIva1 money NULL, Valor1 money NULL, Desconto1 money NULL, ValIva1 money NULL,
    IvaIntra1 money NULL, TabIva1MotivoIse varchar(60) NULL,
    Tabiva2 varchar(2) NULL, TaxIva2 money NULL, Valor2 money NULL, Desconto2 money NULL, ValIva2 money NULL,
    IvaIntra2 money NULL, TabIva2MotivoIse varchar(60) NULL,
    Tabiva3 varchar(2) NULL, TaxIva3 money NULL, Valor3 money NULL, Desconto3 money NULL, ValIva3 money NULL,
    IvaIntra3 money NULL, TabIva3MotivoIse varchar(60) NULL,
    Tabiva4 varchar(2) NULL, TaxIva4 money NULL, Valor4 money NULL, Desconto4 money NULL, ValIva4 money NULL,
    IvaIntra4 money NULL, TabIva4MotivoIse varchar(60) NULL,
    Tabiva5 varchar(2) NULL, TaxIva5 money NULL, Valor5 money NULL, Desconto5 money NULL, ValIva5 money NULL,
    IvaIntra5 money NULL, TabIva5MotivoIse varchar(60) NULL,
    Tabiva6 varchar(2) NULL, TaxIva6 money NULL, Valor6 money NULL, Desconto6 money NULL, ValIva6 money NULL,
    IvaIntra6 money NULL, TabIva6MotivoIse varchar(60) NULL,
    ObservaExt varchar(30) NULL, Observa text NULL, Cambio varchar(1) NULL, ValCambio money NULL,
    Utilizador varchar(2) NULL, DataSys datetime NULL, Desconto money NULL, Carga varchar(70) NULL, Descarga varchar(70) NULL,
    Portes money NULL, DataVencComb varchar(10) NULL, ObsVencComb text NULL, Matricula varchar(30) NULL,
    IncidIRS money NULL, ValorIRS money NULL, Caixa varchar(2) NULL, CodigoMorada varchar(3) NULL, Expedicao varchar(3) NULL,
    Pais varchar(5) NULL, DescontoPP money NULL, DescontoFinanceiroPerc money NULL, DescontoFinanceiro money NULL,
    Hash text NULL, HashControl smallint NULL, NotaCertificacao varchar(100) NULL, VersaoApp varchar(50) NULL,
    Hash_Elsif text NULL, ValorVencComb money NULL, NumeroRecuperado varchar(10) NULL, SerieRecuperado varchar(3) NULL,
    CustomerID varchar(10) NULL, SujeitoPassivo smallint NULL, Atribuicoes varchar(255) NULL,
    AT_Enviou smallint NULL, AT_RetError smallint NULL, AT_RetMsg varchar(255) NULL, FormCaption text NULL,
    TipoRetencao varchar(3) NULL, MotivoRetencao varchar(60) NULL, ATDocCodeID varchar(100) NULL, Cae varchar(5) NULL,
    ModeloFact varchar(50) NULL, ModeloFactDocID varchar(50) NULL, SAFT_IvaIseRegiao varchar(5) NULL,
    IvaCaixa_DataVenc varchar(10) NULL, CtrlTFS smallint NULL,
    Estado varchar(1) NULL, Estado_DataSys datetime NULL, Estado_Utilizador varchar(2) NULL, Estado_Motivo varchar(255) NULL,
    ReferenciaMB varchar(50) NULL, DataPrint varchar(10) NULL, TotalDocPrint money NULL, SAFT_MovementComments text NULL,
    TipoMovClassifica varchar(5) NULL, QRCode text NULL, NumDocAT varchar(30) NULL, FormulaCalcCambioB smallint NULL,
    Juro money NULL, ImpSelo money NULL, DataJuro varchar(10) NULL, ATCUD text NULL, Registo text NULL
)
GO
-- Order document headers (module EC), with the columns the QR code reads.
CREATE TABLE MovEnc (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Data varchar(10) NULL, Estado varchar(1) NULL,
    NumDocAT varchar(30) NULL, Contribuinte varchar(30) NULL, Pais varchar(5) NULL,
    TabIva1 varchar(2) NULL, TaxIva1 money NULL, Valor1 money NULL, Desconto1 money NULL, ValIva1 money NULL, TabIva1MotivoIse varchar(60) NULL,
    TabIva2 varchar(2) NULL, TaxIva2 money NULL, Valor2 money NULL, Desconto2 money NULL, ValIva2 money NULL, TabIva2MotivoIse varchar(60) NULL,
    TabIva3 varchar(2) NULL, TaxIva3 money NULL, Valor3 money NULL, Desconto3 money NULL, ValIva3 money NULL, TabIva3MotivoIse varchar(60) NULL,
    TabIva4 varchar(2) NULL, TaxIva4 money NULL, Valor4 money NULL, Desconto4 money NULL, ValIva4 money NULL, TabIva4MotivoIse varchar(60) NULL,
    TabIva5 varchar(2) NULL, TaxIva5 money NULL, Valor5 money NULL, Desconto5 money NULL, ValIva5 money NULL, TabIva5MotivoIse varchar(60) NULL,
    TabIva6 varchar(2) NULL, TaxIva6 money NULL, Valor6 money NULL, Desconto6 money NULL, ValIva6 money NULL, TabIva6MotivoIse varchar(60) NULL,
    Iva money NULL, Valor money NULL, Desconto money NULL, TotalDoc money NULL, ValorIRS money NULL, Hash text NULL,
    TipoMovClassifica varchar(5) NULL, ATCUD text NULL, SAFT_IvaIseRegiao varchar(5) NULL, QRCode text NULL
)
GO
CREATE TABLE MovEncLi (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Codigo varchar(15) NULL,
    Identifica varchar(50) NULL, IvaTabela varchar(2) NULL
)
GO
-- Supplier document headers (module FO), with the columns the QR code reads.
CREATE TABLE MovFornece (
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, Data varchar(10) NULL, Estado varchar(1) NULL,
    NumDocAT varchar(30) NULL, Contribuinte varchar(30) NULL, Pais varchar(5) NULL,
    TabIva1 varchar(2) NULL, TaxIva1 money NULL, Valor1 money NULL, Desconto1 money NULL, ValIva1 money NULL, TabIva1MotivoIse varchar(60) NULL,
    TabIva2 varchar(2) NULL, TaxIva2 money NULL, Valor2 money NULL, Desconto2 money NULL, ValIva2 money NULL, TabIva2MotivoIse varchar(60) NULL,
    TabIva3 varchar(2) NULL, TaxIva3 money NULL, Valor3 money NULL, Desconto3 money NULL, ValIva3 money NULL, TabIva3MotivoIse varchar(60) NULL,
    TabIva4 varchar(2) NULL, TaxIva4 money NULL, Valor4 money NULL, Desconto4 money NULL, ValIva4 money NULL, TabIva4MotivoIse varchar(60) NULL,
    TabIva5 varchar(2) NULL, TaxIva5 money NULL, Valor5 money NULL, Desconto5 money NULL, ValIva5 money NULL, TabIva5MotivoIse varchar(60) NULL,
    TabIva6 varchar(2) NULL, TaxIva6 money NULL, Valor6 money NULL, Desconto6 money NULL, ValIva6 money NULL, TabIva6MotivoIse varchar(60) NULL,
    Iva money NULL, Valor money NULL, Desconto money NULL, TotalDoc money NULL, ValorIRS money NULL, Hash text NULL,
    TipoMovClassifica varchar(5) NULL, ATCUD text NULL, SAFT_IvaIseRegiao varchar(5) NULL, QRCode text NULL
)
GO
-- Document and order lines; an open line has Fechado 'N' and an empty Numero.
CREATE TABLE MovProduto (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Codigo varchar(15) NULL, Descricao varchar(50) NULL, Tipo varchar(3) NULL, Numero varchar(8) NULL,
    Ano varchar(4) NULL, Data varchar(10) NULL, Preco money NULL, QuantNormal money NULL, IvaTabela varchar(2) NULL,
    IvaTaxa money NULL, ValorIva money NULL, DescontoPer1 money NULL, DescontoPer2 money NULL, DescontoPer3 money NULL,
    DescontoPerGeral money NULL, ValDescontoGeral money NULL, ValDesconto1 money NULL, ValDesconto2 money NULL,
    ValDesconto3 money NULL, TotalDesconto money NULL, ValDespesa money NULL, DespesaPer money NULL,
    PVPAplicado varchar(1) NULL, PrecoAplicado money NULL, PMCusto money NULL, UPCompra money NULL, UPCusto money NULL,
    Portes money NULL, Terceiro varchar(10) NULL, CliFor varchar(1) NULL, Unidade varchar(3) NULL, Vendedor varchar(2) NULL,
    AfectaCli varchar(2) NULL, AfectaFor varchar(2) NULL, AfectaStk varchar(2) NULL, Caixa varchar(2) NULL, Aplic varchar(2) NULL,
    TipoGuia varchar(3) NULL, NumGuia varchar(8) NULL, DataGuia varchar(10) NULL, ObsLinha text NULL, Fechado varchar(1) NULL,
    ProdDiversos varchar(1) NULL, Localizacao varchar(5) NULL, Cambio varchar(1) NULL, ValCambio money NULL,
    Sinal smallint NULL, Utilizador varchar(2) NULL, DataSys datetime NULL, NumOrdemGuias varchar(8) NULL,
    QtyBase money NULL, ValorIliq money NULL, TaxaIRS money NULL, IncidIRS money NULL, ValorIRS money NULL,
    SelecFecha smallint NULL, Identifica varchar(50) NULL, CalculoFacturaDesconto money NULL, Promocao varchar(2) NULL,
    IvaCustos_Taxa money NULL, IvaCustos_Valor money NULL, IdentificaRelacionado varchar(50) NULL, Hora varchar(8) NULL,
    ChaveDevolucao varchar(20) NULL, RestDataPedido varchar(10) NULL, RestHoraPedido varchar(5) NULL,
    RestNumeroPedido varchar(4) NULL, GuiaRef varchar(50) NULL, Estado varchar(1) NULL, Estado_DataSys datetime NULL,
    Estado_Utilizador varchar(2) NULL, Estado_Motivo varchar(255) NULL, Ref0 varchar(50) NULL, Ref1 varchar(50) NULL,
    EntradaSaida varchar(1) NULL, CodigoBarras varchar(50) NULL, NumPontosTroca money NULL, HoraPontos varchar(5) NULL,
    IDLinhaEnc varchar(50) NULL, IDEnc varchar(50) NULL, OutUniCod varchar(15) NULL, OutUniQuant money NULL,
    IdentificaProPrinc varchar(50) NULL, LancadoObs smallint NULL, DataDisposicao varchar(10) NULL,
    RefDtValidade varchar(10) NULL, FitoFarmaceutico_Aplicador varchar(50) NULL, TrfLocOrigem varchar(5) NULL,
    DocID varchar(50) NULL, WebSVar varchar(255) NULL, QuantConvert money NULL, Cubicagem1 money NULL,
    Cubicagem2 money NULL, Cubicagem3 money NULL, QuantCubicagem money NULL, Paletes money NULL, Pecas money NULL
)
GO
-- Production links between a line and the component lines made from it.
CREATE TABLE MovProduto_Ligacoes (
    Origem_Identifica varchar(50) NULL, Destino_Identifica varchar(50) NULL
)
GO
-- SAF-T serial number and ArcNo of a line.
CREATE TABLE MovProdutoOutrosDados (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Tipo varchar(3) NULL, Numero varchar(8) NULL, Ano varchar(4) NULL, IdentificaMP varchar(50) NULL,
    SAFT_SerialNumber text NULL, SAFT_ArcNo text NULL, SAFT_Reason varchar(50) NULL,
    Utilizador varchar(2) NULL, DataSys datetime NULL
)
GO
-- Payment methods.
CREATE TABLE PagaComo (
    Codigo varchar(5) NULL, Descricao varchar(50) NULL, Foto image NULL
)
GO
-- Company parameters (one row).
CREATE TABLE ParamGeral (
    NomeEmpresa varchar(100) NULL, NomeEmpresaPrint varchar(100) NULL, ContribuinteEmpresa varchar(20) NULL,
    MoradaEmpresa varchar(50) NULL, LocalidadeEmpresa varchar(50) NULL, CodPostEmpresa varchar(10) NULL,
    RuaEmpresa varchar(50) NULL, PoliciaEmpresa varchar(10) NULL, DistritoEmpresa varchar(50) NULL,
    PaisEmpresa varchar(2) NULL, Carga_ArmazemDescricao varchar(50) NULL, Carga_Localizacao varchar(30) NULL,
    CasaDec smallint NULL, CasaDecPreco smallint NULL, CasaDecQuant smallint NULL, CambioDef varchar(1) NULL,
    LocalCarga varchar(60) NULL, LocalDescarga varchar(60) NULL, Saft_IvaIseRegiao varchar(5) NULL, CAE varchar(5) NULL,
    FormulaCalcCambioB smallint NULL, CapitalSocial money NULL, RegistoComercial varchar(100) NULL,
    Certificacao varchar(100) NULL, RodapeObserva text NULL, DocCliRapidImpObsLinha smallint NULL,
    ZerarClientes smallint NULL, DocCliRapidSubsContribDiv smallint NULL, DocCliRapidSubsContribDiv_TxtImp varchar(100) NULL
)
GO
-- More company parameters (one row).
CREATE TABLE ParamGeralDiv (
    QRCode_AnoIniValidaSeries varchar(4) NULL, QRCode_AnoIniQRCode varchar(4) NULL,
    DocCliRapid2Linhas smallint NULL, DocCliRapid_ConfImpDescAlt smallint NULL, ClassificaRGPD_FT smallint NULL
)
GO
CREATE TABLE Produtos (
    Codigo varchar(15) NULL, Descricao varchar(200) NULL, Zona varchar(10) NULL, TipoProduto varchar(1) NULL,
    Situacao varchar(5) NULL, Servico varchar(1) NULL, Portes varchar(1) NULL, Especial varchar(1) NULL,
    Grupo varchar(5) NULL, Familia varchar(5) NULL, SubFamilia varchar(5) NULL,
    ForneceExterno varchar(1) NULL, CodigoProForneceExterno varchar(20) NULL,
    UltPrecoCompra money NULL, UltPrecoCusto money NULL, UltPrecoFactura money NULL, PrecoMedioCusto money NULL,
    UltPrecoCompraCIva decimal(15,6) NULL, UnidadeCompra varchar(50) NULL, UnidadeVenda varchar(50) NULL,
    PrecoVenda1 money NULL, PrecoVenda2 money NULL, PrecoVenda3 money NULL, PrecoVenda4 money NULL,
    Margem1 money NULL, Margem2 money NULL, Margem3 money NULL, Margem4 money NULL,
    DescontoCompra1 money NULL, DescontoCompra2 money NULL, DescontoCompra3 money NULL,
    DescontoVenda1 money NULL, DescontoVenda2 money NULL, DescontoVenda3 money NULL,
    IvaTabVenda varchar(2) NULL, IvaTaxaVenda decimal(5,2) NULL, IvaTabCompra varchar(2) NULL, IvaTaxaCompra decimal(5,2) NULL,
    ActualizaPreco varchar(1) NULL, ActualizaTudo varchar(1) NULL,
    StkMaximo money NULL, StkMinimo money NULL, StkPontoEncomenda money NULL, VendedorHabitual varchar(5) NULL,
    DespesaUnidade money NULL, PropoeDespesa varchar(1) NULL, DespesaUnidadePerc money NULL,
    DespValor varchar(1) NULL, DespPercent varchar(1) NULL, Observa varchar(300) NULL, CtrlExistencia varchar(1) NULL,
    ActualizaPorUPCusto smallint NULL, ActualizaPorPMC smallint NULL, ConverteUnidade smallint NULL,
    ConverteUnidadeVal money NULL, QtyConverteEtiquetas decimal(18,3) NULL, Foto image NULL,
    DataUltCompra varchar(17) NULL, DataUltVenda varchar(17) NULL, DataCriacao varchar(17) NULL, TaxaIRS money NULL,
    ImpCopa smallint NULL, DescricaoAgeMar varchar(100) NULL, OrderEtiquetas varchar(300) NULL,
    LocalizacaoVirtual varchar(100) NULL, AdicionaOutrosImpostosAoValorDasVendas smallint NULL,
    PrecoActualizado smallint NULL, Template smallint NULL, TemplateDescricao varchar(100) NULL, ValorImposto money NULL,
    Pesagem smallint NULL, DescontoTabelado varchar(10) NULL, ActualizaPorUPCompra smallint NULL,
    FormulaEncomenda smallint NULL, FormulaEncomenda_Percent money NULL, FormulaEncomenda_Meses smallint NULL,
    PesagemFAF smallint NULL, Rest_Ordena smallint NULL, ControloRef smallint NULL, OutUnidades smallint NULL
)
GO
-- Products of the day.
CREATE TABLE ProdutosDia (
    Produto varchar(15) NULL, Data varchar(10) NULL
)
GO
-- Favourite products.
CREATE TABLE ProdutosFav (
    Produto varchar(15) NULL, Ordem smallint NULL
)
GO
-- Extra tax rules of each product.
CREATE TABLE ProdutosImpostos (
    Produto varchar(15) NULL, Codigo varchar(10) NULL, ValorUnitario money NULL,
    Factor1 money NULL, Factor2 money NULL, Factor3 money NULL,
    Incid_Iliquido smallint NULL, Incid_Desconto smallint NULL, ValorResulSujeitoIVA smallint NULL, CalculaPrecoZero smallint NULL,
    ConvertePV1 money NULL, ConvertePV2 money NULL, ConvertePV3 money NULL, ConvertePV4 money NULL,
    MotivoIseIva varchar(3) NULL, UltValorComIva money NULL
)
GO
-- Temporary table names given by a user.
CREATE TABLE Rest_TempDescCli (
    Utilizador varchar(2) NULL, Cliente varchar(10) NULL, DescMesa varchar(50) NULL
)
GO
CREATE TABLE TabFamCli (
    Codigo varchar(13) NULL, Descricao varchar(60) NULL, Foto image NULL
)
GO
CREATE TABLE TabFamPro (
    Codigo varchar(13) NULL, Descricao varchar(60) NULL, Foto image NULL
)
GO
CREATE TABLE TabGrupoCli (
    Codigo varchar(13) NULL, Descricao varchar(60) NULL, Foto image NULL
)
GO
CREATE TABLE TabGrupoPro (
    Codigo varchar(13) NULL, Descricao varchar(60) NULL, Foto image NULL
)
GO
-- VAT rates.
CREATE TABLE TabIva (
    Codigo varchar(2) NULL, Incluido smallint NULL, MotivoIseIva varchar(3) NULL, Saft_TaxType varchar(3) NULL,
    Saft_TaxCountryRegion varchar(5) NULL, Saft_TaxCode varchar(3) NULL, QRCode_EnquadraIvaNaoSuj smallint NULL
)
GO
-- Scheduled VAT rate changes.
CREATE TABLE TabIva_Alteracoes (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CodigoIva varchar(2) NULL, DataExecucao varchar(10) NULL, JaExecutado smallint NULL, ActualizaDocAberto_FC smallint NULL
)
GO
CREATE TABLE TabIva_AlteracoesProdutos (
    NumRegisto int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Produto varchar(15) NULL, IvaTabVendaAnt varchar(2) NULL, DataExecucao varchar(10) NULL, JaExecutado smallint NULL
)
GO
-- VAT exemption reasons.
CREATE TABLE TabMotivosIseIva (
    Codigo varchar(3) NULL, MotivoOficial varchar(3) NULL, Mencao varchar(255) NULL
)
GO
CREATE TABLE TabPais (
    Codigo varchar(13) NULL, Descricao varchar(60) NULL, Foto image NULL
)
GO
-- Postal codes.
CREATE TABLE TabPostal (
    Codigo varchar(10) NULL, Descricao varchar(60) NULL
)
GO
-- Customer situations; Movimenta 1 lets the customer be used.
CREATE TABLE TabSituacao (
    Codigo varchar(5) NULL, Descricao varchar(50) NULL, Movimenta smallint NULL, NotaBloqueio varchar(300) NULL
)
GO
CREATE TABLE TabSubFamCli (
    Codigo varchar(13) NULL, Descricao varchar(60) NULL, Foto image NULL
)
GO
CREATE TABLE TabSubFamPro (
    Codigo varchar(13) NULL, Descricao varchar(60) NULL, Foto image NULL
)
GO
-- Movement (document) types.
CREATE TABLE TabTipoMov (
    Codigo varchar(3) NULL, Descricao varchar(30) NULL, Modulo varchar(2) NULL, TipoMovClassifica varchar(5) NULL,
    GuiaTransp smallint NULL, AutoFacturacao smallint NULL, SAFT_DocResumo smallint NULL,
    AfectaCli varchar(2) NULL, AfectaCaixa varchar(2) NULL, AfectaBan varchar(2) NULL, AfectaStk varchar(2) NULL
)
GO
-- AT validation code of each series and year.
CREATE TABLE TabTipoMovSeriesAT (
    Tipo varchar(3) NULL, Ano varchar(4) NULL, CodigoValidaAT text NULL,
    Considera_MB smallint NULL, Considera_IBAN smallint NULL, IBAN varchar(50) NULL
)
GO
-- Salesmen.
CREATE TABLE TabVendedor (
    Codigo varchar(2) NULL, Descricao varchar(50) NULL
)
GO
-- POS settings of each user; ClientesDiv lists table codes, each followed by a pound sign.
CREATE TABLE UtilConfGeral (
    Utilizador varchar(2) NULL, ClientesDiv varchar(8000) NULL, Caixa varchar(2) NULL, GuiaTransp varchar(3) NULL,
    Reserva_CtrlHora smallint NULL, Rest_NaoAltAposTalao smallint NULL, PermiteDocZero smallint NULL, Pin varchar(4) NULL,
    AltCaixa varchar(1) NULL, VendaPronto varchar(3) NULL, VendaProntoB varchar(3) NULL, VendaCredito varchar(3) NULL,
    VendaCreditoB varchar(3) NULL, DVendaPronto varchar(3) NULL, DVendaCredito varchar(3) NULL,
    ParaPreco varchar(1) NULL, ParaQuant varchar(1) NULL, Precario varchar(1) NULL, PVP varchar(1) NULL,
    Descontos varchar(1) NULL, Desconto1 varchar(1) NULL, ParaDesc1 varchar(1) NULL, Desconto2 varchar(1) NULL,
    ParaDesc2 varchar(1) NULL, Desconto3 varchar(1) NULL, ParaDesc3 varchar(1) NULL, ParaObsLinha varchar(1) NULL,
    AltDescritPro varchar(1) NULL, POS_FiltroPro varchar(50) NULL, PedePassEncerra smallint NULL, RestUsaFav smallint NULL,
    Rest_UsaOutraDescPro smallint NULL, AlbeTor_FechaDoc smallint NULL, AlbeTor_ImpConsulta smallint NULL,
    AlbeTor_AddPro smallint NULL, AlbeTor_AltPro smallint NULL, AlbeTor_DelPro smallint NULL, Foto image NULL
)
GO
-- Users; Password is kept encrypted.
CREATE TABLE Utilizador (
    Codigo varchar(2) NULL, Login varchar(128) NULL, Password varchar(255) NULL
)
GO
-- The users and third parties that have open lines (lines with an empty Numero).
CREATE VIEW v_DocAbertoMovPro AS
SELECT MovProduto.Utilizador, MovProduto.CliFor, MovProduto.Terceiro
FROM MovProduto
WHERE IsNull(MovProduto.Numero, '') = ''
GROUP BY MovProduto.Utilizador, MovProduto.CliFor, MovProduto.Terceiro
GO
-- Whether each product's stock is controlled, as 1 or 0.
CREATE VIEW v_ProdutosCtrlExistencia AS
SELECT Produtos.Codigo, (CASE WHEN IsNull(Produtos.CtrlExistencia, '') = 'S' THEN 1 ELSE 0 END) AS CtrlExistencia
FROM Produtos
GO
CREATE VIEW v_TabPostal AS
SELECT TabPostal.Codigo, TabPostal.Descricao
FROM TabPostal
GO
