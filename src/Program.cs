using Core.RabbitMqTransport.Migrations;

await new MigrationRunner().Run();
